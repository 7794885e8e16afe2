/*
 * Looks up interface strings by key in two in-memory tables, Chinese and English, and can format
 * them with arguments. S(key) uses the English table only when LocalizationManager.CurrentLanguage
 * is exactly "en". Otherwise it uses the Chinese table, and as a last resort returns the key
 * itself, so an unknown key comes back as its own text. The formatting overloads run that lookup
 * first and hand the result to string.Format, so placeholders such as {0} live inside the table
 * values. Both tables are built by the type initializer and shared by every caller.
 */
using System;
using System.Collections.Generic;

namespace OneNoteSearch.Localization
{
    internal static class Loc
    {
        /// <summary>
        /// Three-step lookup: English entry in English mode, then Chinese entry, then the key. A
        /// null key makes Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string S(string key)
        {
            string val;
            // Exact, case-sensitive match on "en". In English mode, a key missing from EnStrings
            // still finds its Chinese text below rather than the raw key.
            if (LocalizationManager.CurrentLanguage == "en" && EnStrings.TryGetValue(key, out val))
                return val;
            if (ZhStrings.TryGetValue(key, out val))
                return val;
            // Unknown keys come back unchanged: S("Foo.Bar") returns "Foo.Bar", so a missing entry
            // shows up in the interface instead of throwing.
            return key;
        }

        /// <summary>
        /// The looked-up text is the format string. If it has more placeholders than arguments, as
        /// "Search.Indexing" with {0} and {1} given one argument, string.Format throws
        /// FormatException. An unknown key has no placeholders, so arg0 is simply ignored.
        /// </summary>
        public static string S(string key, object arg0)
        {
            return string.Format(S(key), arg0);
        }

        /// <summary>
        /// Two-argument form: S("Search.Indexing", 3, 40) gives "Indexing 3 / 40" in English mode.
        /// </summary>
        public static string S(string key, object arg0, object arg1)
        {
            return string.Format(S(key), arg0, arg1);
        }

        /// <summary>
        /// Calls with one or two arguments bind to the fixed overloads above; this one handles
        /// more. S("Search.Coverage", 10, 12, 2, 1, 0, 0) gives "Complete 10/12 · Pending 2 ·
        /// Failed 1 · Stale 0 · Truncated 0" in English mode, since that value uses {0} to {5}.
        /// </summary>
        public static string S(string key, params object[] args)
        {
            return string.Format(S(key), args);
        }

        /// <summary>
        /// Chinese table, also the fallback for every language. The collection initializer adds
        /// entries with Add, so a duplicated key would throw during type initialization and make
        /// every Loc call fail with TypeInitializationException. Keys use the default
        /// case-sensitive comparer. Values containing {n} are format strings for the S overloads,
        /// and the \n escapes in the confirm texts give line breaks. The Ctrl+Alt+F mentioned in
        /// several values is fixed text and does not follow a configured hotkey.
        /// </summary>
        internal static readonly Dictionary<string, string> ZhStrings = new Dictionary<string, string>
        {
            { "Ribbon.OpenSearch", "搜索" },
            { "Ribbon.OpenSearch.Tip", "打开搜索" },
            { "Ribbon.OpenSearch.SuperTip", "打开即时全文搜索面板（也可按 Ctrl+Alt+F）" },
            { "Ribbon.RebuildIndex", "重建索引" },
            { "Ribbon.RebuildIndex.Tip", "重建索引" },
            { "Ribbon.RebuildIndex.SuperTip", "增量刷新标题；启用全文采集后读取新增、修改和失败页面的正文" },
            { "Ribbon.Settings", "设置" },
            { "Ribbon.Settings.Tip", "搜索设置" },
            { "Ribbon.Settings.SuperTip", "配置热键、索引与排除的笔记本" },
            { "Ribbon.Help", "帮助" },
            { "Ribbon.Help.Tip", "帮助" },
            { "Ribbon.Help.SuperTip", "查看使用说明、快捷键与常见问题" },

            { "Help.Title", "OneNote Search - 帮助" },
            { "Help.Header", "✦  使用帮助" },
            { "Help.Contents", "目录" },
            { "Help.QuickStart", "快速入门" },
            { "Help.Features", "功能说明" },
            { "Help.FeatureSearch", "搜索面板" },
            { "Help.FeatureSyntax", "搜索语法" },
            { "Help.FeatureRebuild", "重建索引" },
            { "Help.Settings", "设置说明" },
            { "Help.Shortcuts", "快捷键" },
            { "Help.FAQ", "常见问题" },
            { "Help.About", "关于" },
            { "Common.Close", "关闭" },
            { "Help.OpenFailed", "打开帮助失败：{0}" },

            { "Search.Placeholder", "输入关键词搜索笔记（空格=AND，\"短语\"，t:仅标题，b:笔记本，s:分区）" },
            { "Search.Indexing", "正在索引正文 {0} / {1}" },
            { "Search.Syncing", "正在同步笔记本列表…" },
            { "Search.Loading", "正在加载索引…" },
            { "Search.Ready", "暂无索引，请点击“重建索引”刷新标题" },
            { "Search.ReadyPages", "索引就绪（{0} 页）" },
            { "Search.Empty", "无结果" },
            { "Search.Results", "{0} 个结果" },
            { "Search.Hint", "↑↓ 选择  Enter 跳转  Ctrl+Enter 跳转并保留窗口  Esc 关闭" },

            { "Settings.Title", "搜索设置" },
            { "Settings.Language", "界面语言" },
            { "Settings.Language.Auto", "跟随系统" },
            { "Settings.Hotkey", "全局热键" },
            { "Settings.HotkeyHint", "格式：Ctrl+Alt+F；支持 Ctrl/Alt/Shift 组合与 A-Z/0-9 键" },
            { "Settings.MaxResults", "最多显示结果数" },
            { "Settings.CrawlDelay", "抓取页间隔（毫秒）" },
            { "Settings.MaxPageKb", "单页正文上限（KB）" },
            { "Settings.SyncInterval", "同步间隔（分钟）" },
            { "Settings.ExcludedNotebooks", "排除的笔记本（分号分隔）" },
            { "Settings.IndexStats", "索引统计" },
            { "Settings.IndexStatsPages", "页面数：{0}" },
            { "Settings.IndexStatsDisk", "磁盘占用：{0} MB" },
            { "Settings.IndexStatsMemory", "托管堆：{0} MB" },
            { "Settings.Rebuild", "重建索引" },
            { "Settings.RebuildConfirm", "增量刷新索引并重试失败页面？\n\n启用全文采集后会读取缺失或过期正文。未修改正文直接复用；失败保留旧缓存。请先保存设置。" },
            { "Settings.Save", "保存" },
            { "Settings.Cancel", "取消" },
            { "Settings.Saved", "设置已保存" },
            { "Settings.InvalidHotkey", "热键格式无效，示例：Ctrl+Alt+F" },
            { "Rebuild.Confirm", "增量刷新索引并重试失败页面？\n\n启用全文采集后会读取缺失或过期正文。未修改正文直接复用；失败保留旧缓存。" },
            { "Rebuild.Started", "已开始重建索引" },
            { "Index.FirstBuildIntro", "请点击“重建索引”建立标题索引。当前稳定模式不自动抓取正文；已有正文缓存仍可搜索。" },
            { "Index.FirstBuildDone", "索引刷新完成，请查看正文覆盖率。" },

            { "Settings.FullText", "启用受控全文采集（试用，需真机验证；默认关闭）" },
            { "Settings.AutoSync", "自动增量刷新（启动后延迟 15 秒，再按同步间隔运行）" },
            { "Settings.Pause", "暂停采集" },
            { "Settings.Resume", "继续采集" },
            { "Settings.Paused", "采集已暂停" },
            { "Settings.Retry", "重试失败页面" },
            { "Settings.Problems", "未完成明细（前200）" },
            { "Settings.Page", "页面（双击打开）" },
            { "Settings.Path", "路径" },
            { "Settings.Reason", "原因" },
            { "Settings.LastSync", "最近层级刷新：{0}" },
            { "Settings.Interrupted", "上次正文读取被中断，已暂停；检查日志后可继续采集。" },
            { "Settings.Reconnect", "OneNote 调用超时或连接已断开；请正常关闭后重新打开 OneNote。" },
            { "Search.Coverage", "完整正文 {0}/{1} · 待处理 {2} · 失败 {3} · 过期 {4} · 截断 {5}" },
            { "Search.FullTextMode", "全文采集模式" },
            { "Search.CacheMode", "标题与缓存模式（全文采集未启用）" },
            { "Search.TitleOnly", "仅标题" },
            { "Search.Stale", "正文待更新" },
            { "Search.Truncated", "正文已截断" },
        };

        /// <summary>
        /// English table, consulted only in "en" mode. A key present only here never shows in
        /// Chinese mode, where the raw key appears instead. A key present only in ZhStrings shows
        /// Chinese text in English mode. Each value's placeholder numbers must match its Chinese
        /// counterpart, because callers pass the same arguments whichever table answers.
        /// Settings.RebuildConfirm and Rebuild.Confirm differ only by the closing save-settings
        /// sentence.
        /// </summary>
        internal static readonly Dictionary<string, string> EnStrings = new Dictionary<string, string>
        {
            { "Ribbon.OpenSearch", "Search" },
            { "Ribbon.OpenSearch.Tip", "Open Search" },
            { "Ribbon.OpenSearch.SuperTip", "Open the instant full-text search panel (also Ctrl+Alt+F)" },
            { "Ribbon.RebuildIndex", "Rebuild Index" },
            { "Ribbon.RebuildIndex.Tip", "Rebuild Index" },
            { "Ribbon.RebuildIndex.SuperTip", "Incremental refresh; read new, modified and failed page text when full-text collection is enabled" },
            { "Ribbon.Settings", "Settings" },
            { "Ribbon.Settings.Tip", "Search Settings" },
            { "Ribbon.Settings.SuperTip", "Configure hotkey, indexing and excluded notebooks" },
            { "Ribbon.Help", "Help" },
            { "Ribbon.Help.Tip", "Help" },
            { "Ribbon.Help.SuperTip", "View usage guide, shortcuts and FAQ" },

            { "Help.Title", "OneNote Search - Help" },
            { "Help.Header", "✦  Help" },
            { "Help.Contents", "Contents" },
            { "Help.QuickStart", "Quick Start" },
            { "Help.Features", "Features" },
            { "Help.FeatureSearch", "Search Panel" },
            { "Help.FeatureSyntax", "Search Syntax" },
            { "Help.FeatureRebuild", "Rebuild Index" },
            { "Help.Settings", "Settings" },
            { "Help.Shortcuts", "Shortcuts" },
            { "Help.FAQ", "FAQ" },
            { "Help.About", "About" },
            { "Common.Close", "Close" },
            { "Help.OpenFailed", "Failed to open help: {0}" },

            { "Search.Placeholder", "Search notes (space=AND, \"phrase\", t:title, b:notebook, s:section)" },
            { "Search.Indexing", "Indexing {0} / {1}" },
            { "Search.Syncing", "Syncing notebooks..." },
            { "Search.Loading", "Loading index..." },
            { "Search.Ready", "No index yet. Click Rebuild Index to load titles." },
            { "Search.ReadyPages", "Index ready ({0} pages)" },
            { "Search.Empty", "No results" },
            { "Search.Results", "{0} results" },
            { "Search.Hint", "Up/Down select  Enter jump  Ctrl+Enter jump & keep open  Esc close" },

            { "Settings.Title", "Search Settings" },
            { "Settings.Language", "Language" },
            { "Settings.Language.Auto", "Follow system" },
            { "Settings.Hotkey", "Global hotkey" },
            { "Settings.HotkeyHint", "Format: Ctrl+Alt+F; supports Ctrl/Alt/Shift with A-Z/0-9" },
            { "Settings.MaxResults", "Max results" },
            { "Settings.CrawlDelay", "Crawl delay (ms)" },
            { "Settings.MaxPageKb", "Max text per page (KB)" },
            { "Settings.SyncInterval", "Sync interval (min)" },
            { "Settings.ExcludedNotebooks", "Excluded notebooks (semicolon separated)" },
            { "Settings.IndexStats", "Index stats" },
            { "Settings.IndexStatsPages", "Pages: {0}" },
            { "Settings.IndexStatsDisk", "Disk usage: {0} MB" },
            { "Settings.IndexStatsMemory", "Managed heap: {0} MB" },
            { "Settings.Rebuild", "Rebuild Index" },
            { "Settings.RebuildConfirm", "Refresh incrementally and retry failed pages?\n\nWhen collection is enabled, missing/stale bodies are read. Unchanged text is reused and failures keep cached text. Save settings first." },
            { "Settings.Save", "Save" },
            { "Settings.Cancel", "Cancel" },
            { "Settings.Saved", "Settings saved" },
            { "Settings.InvalidHotkey", "Invalid hotkey format. Example: Ctrl+Alt+F" },
            { "Rebuild.Confirm", "Refresh incrementally and retry failed pages?\n\nWhen collection is enabled, missing/stale bodies are read. Unchanged text is reused and failures keep cached text." },
            { "Rebuild.Started", "Index rebuild started" },
            { "Index.FirstBuildIntro", "Click Rebuild Index to load page titles. Stability mode does not fetch page text; previously cached text remains searchable." },
            { "Index.FirstBuildDone", "Refresh completed; check text coverage." },

            { "Settings.FullText", "Controlled full-text collection (preview; real-host validation needed; off by default)" },
            { "Settings.AutoSync", "Automatic incremental refresh (15s startup delay, then configured interval)" },
            { "Settings.Pause", "Pause indexing" },
            { "Settings.Resume", "Resume indexing" },
            { "Settings.Paused", "Indexing paused" },
            { "Settings.Retry", "Retry failed pages" },
            { "Settings.Problems", "Pending details (200)" },
            { "Settings.Page", "Page (double-click)" },
            { "Settings.Path", "Path" },
            { "Settings.Reason", "Reason" },
            { "Settings.LastSync", "Last hierarchy refresh: {0}" },
            { "Settings.Interrupted", "Previous page read was interrupted. Check logs, then resume indexing." },
            { "Settings.Reconnect", "OneNote read timed out/disconnected. Close and reopen OneNote normally." },
            { "Search.Coverage", "Complete {0}/{1} · Pending {2} · Failed {3} · Stale {4} · Truncated {5}" },
            { "Search.FullTextMode", "Full-text collection mode" },
            { "Search.CacheMode", "Title/cache mode (full-text collection disabled)" },
            { "Search.TitleOnly", "Title only" },
            { "Search.Stale", "Stale text" },
            { "Search.Truncated", "Truncated text" },
        };
    }
}
