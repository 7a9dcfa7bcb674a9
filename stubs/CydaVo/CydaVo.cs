// Stand-in for CydaVo.exe, the installed application, which is outside code: it opens one empty
// window titled CydaVo and does nothing else, so that the installer has something to install and start.
using System.Windows.Forms;

static class CydaVo {
    static void Main() {
        Application.Run(new Form { Text = "CydaVo" });
    }
}
