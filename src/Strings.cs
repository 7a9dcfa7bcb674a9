/*
 * Supplies the setup text in Russian, Chinese or English, chosen from the current UI culture's
 * two-letter language code; any language other than ru or zh gets English.
 */
using System;
using System.Globalization;

namespace JalviNia {
    static class Strings {
        /// <summary>
        /// Must stay above the string fields: static initializers run in text order, and Pick would
        /// otherwise see Lang as null and return English for all. It is read once, so a later
        /// culture change has no effect.
        /// </summary>
        static readonly string Lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

        /// <summary>
        /// Arguments are in the order ru, en, zh, which every field below must follow.
        /// </summary>
        static string Pick(string ru, string en, string zh) {
            if (Lang == "ru") return ru;
            if (Lang == "zh") return zh;
            return en;
        }

        public static readonly string InstallFolder = Pick("Папка установки:", "Install folder:", "安装文件夹：");
        public static readonly string Browse = Pick("Обзор...", "Browse...", "浏览...");
        public static readonly string Desktop = Pick("Создать ярлык на рабочем столе", "Create desktop shortcut", "创建桌面快捷方式");
        public static readonly string Install = Pick("Установить", "Install", "安装");
        public static readonly string Cancel = Pick("Отмена", "Cancel", "取消");
        public static readonly string Preparing = Pick("Подготовка...", "Preparing...", "准备中...");
        public static readonly string Extracting = Pick("Распаковка файлов...", "Extracting files...", "正在解压文件...");
        public static readonly string Shortcuts = Pick("Создание ярлыков...", "Creating shortcuts...", "正在创建快捷方式...");
        public static readonly string Registering = Pick("Регистрация...", "Registering...", "正在注册...");
        public static readonly string Done = Pick("Готово", "Done", "完成");
        public static readonly string InstalledRun = Pick("Установлено. Запустить сейчас?", "Installed. Run now?", "已安装。是否立即启动？");
        public static readonly string NoAccess = Pick("Нет прав на запись в эту папку. Выберите другую или оставьте путь по умолчанию.", "No permission to write to this folder. Choose another one or keep the default path.", "无权写入此文件夹，请选择其他位置或保留默认路径。");
        public static readonly string ErrorPrefix = Pick("Ошибка установки:", "Installation error:", "安装错误：");
    }
}
