/*
 * Supplies the HTML body for each help topic in Chinese or English, chosen by section key and the
 * current interface language. GetHtml maps a section string to one of seven pairs of fixed
 * fragments. It returns the English fragment only when LocalizationManager.CurrentLanguage is
 * exactly "en" and the Chinese one otherwise. Unrecognised keys fall through to the introduction.
 * Each fragment is plain markup built from h1, p, ol, ul and code elements, joined into one string
 * when the class is first used and never changed.
 */
using System;

namespace OneNoteSearch.Localization
{
    internal static class HelpContent
    {
        public static string GetHtml(string section)
        {
            // The comparison is exact and case-sensitive, so "EN", "en-US" or null all get the
            // Chinese text; Chinese serves every language but "en".
            bool isEn = LocalizationManager.CurrentLanguage == "en";
            // A null section matches no case and goes to default, so it shows the introduction
            // like any unrecognised key, for example "about".
            switch (section)
            {
                case "quickstart":
                    return isEn ? Quick_En : Quick_Zh;
                case "feat_search":          return isEn ? Search_En : Search_Zh;
                case "feat_syntax":          return isEn ? Syntax_En : Syntax_Zh;
                case "feat_rebuild":         return isEn ? Rebuild_En : Rebuild_Zh;
                case "settings":             return isEn ? Settings_En : Settings_Zh;
                // There is no separate shortcuts fragment: this key returns the same search-panel
                // text as "feat_search", whose list covers the panel's keys.
                case "shortcuts":            return isEn ? Search_En : Search_Zh;
                case "faq":                  return isEn ? Faq_En : Faq_Zh;
                // Default branch, reached by null, empty or unknown section keys.
                default:                     return isEn ? Intro_En : Intro_Zh;
            }
        }

        /// <summary>
        /// Introduction pair; the literal '+' joins of constants form a single string.
        /// </summary>
        private static readonly string Intro_Zh =
            "<h1>OneNote Search 1.1</h1>" +
            "<p>本地中英文子串搜索，支持增量正文采集、覆盖率诊断和快捷键导航。</p>" +
            "<p>受控采集为试用功能，核心测试不能代替真实 OneNote 稳定性验证。安装包按 OneNote 位数选择，而非 Windows 位数。</p>";

        /// <summary>
        /// English introduction, returned for the default branch in "en" mode.
        /// </summary>
        private static readonly string Intro_En =
            "<h1>OneNote Search 1.1</h1>" +
            "<p>Local Chinese/English substring search with incremental text collection, coverage diagnostics and instant keyboard-driven navigation.</p>" +
            "<p>Controlled collection is a preview. Core tests do not establish real-host stability. Choose the installer matching OneNote bitness, not Windows bitness.</p>";

        /// <summary>
        /// Chinese quick-start steps. Numbers here, such as the 15-second delay and the hotkey, are
        /// text only; nothing in this class reads or enforces them.
        /// </summary>
        private static readonly string Quick_Zh =
            "<h1>快速入门</h1>" +
            "<ol><li>打开设置，勾选“启用受控全文采集”，保存后开始增量刷新。</li>" +
            "<li>可选自动增量刷新：连接后延迟 15 秒，再按设置的同步间隔运行。</li>" +
            "<li>按 Ctrl+Alt+F 输入关键词，回车打开页面。</li></ol>" +
            "<p>全文采集为试用功能，待真机验证，默认关闭。关闭时“重建索引”仅刷新标题，旧正文缓存仍可检索。</p>";

        /// <summary>
        /// English quick-start, a separate literal from Quick_Zh, so an edit to one leaves the
        /// other unchanged.
        /// </summary>
        private static readonly string Quick_En =
            "<h1>Quick start</h1>" +
            "<ol><li>Open Settings. Enable controlled full-text collection and save to start an incremental refresh.</li>" +
            "<li>Optionally enable automatic refresh. It starts 15 seconds after connection, then uses the configured interval.</li>" +
            "<li>Press Ctrl+Alt+F, type keywords and press Enter to open a page.</li></ol>" +
            "<p>Collection is a preview and defaults off pending real-OneNote validation. With it off, Rebuild Index refreshes titles only; old cached text remains searchable.</p>";

        /// <summary>
        /// Search-panel text, served for both "feat_search" and "shortcuts". Ctrl+Alt+F and
        /// Ctrl+Alt+Shift+F are the same literals HotkeyRouter uses as default and fallback, but
        /// neither file reads the other, so changing one does not update the other.
        /// </summary>
        private static readonly string Search_Zh =
            "<h1>搜索面板</h1>" +
            "<p>Ctrl+Alt+F 呼出（可配置），冲突时尝试 Ctrl+Alt+Shift+F。</p>" +
            "<ul><li>上下键、PageUp/PageDown 选择结果。</li>" +
            "<li>回车或点击打开页面，Ctrl+Enter/Ctrl+点击保留搜索面板。</li>" +
            "<li>Esc 或点击其他位置隐藏。</li></ul>" +
            "<p>结果显示高亮摘要和仅标题/过期/截断标记。跳转定位到页面，暂不定位段落。</p>";

        /// <summary>
        /// English search-panel text, paired with Search_Zh under the same two section keys.
        /// </summary>
        private static readonly string Search_En =
            "<h1>Search panel</h1>" +
            "<p>Ctrl+Alt+F opens the panel (configurable); if unavailable, the add-in tries Ctrl+Alt+Shift+F.</p>" +
            "<ul><li>Up/Down and PageUp/PageDown select results.</li>" +
            "<li>Enter or click opens a page; Ctrl+Enter/Ctrl+Click keeps the panel open.</li>" +
            "<li>Esc or clicking elsewhere hides the panel.</li></ul>" +
            "<p>Results show highlighted snippets and title-only/stale/truncated labels. Navigation opens the page, not a specific paragraph.</p>";

        /// <summary>
        /// Query-syntax text; quotation marks inside the code examples are written as the
        /// &amp;quot; entity so they appear as quotes when rendered.
        /// </summary>
        private static readonly string Syntax_Zh =
            "<h1>搜索语法</h1>" +
            "<ul><li>空格表示 AND：<code>预算 会议</code></li>" +
            "<li>精确短语：<code>&quot;项目 复盘&quot;</code></li>" +
            "<li>标题短语：<code>t:&quot;项目 复盘&quot;</code></li>" +
            "<li>笔记本：<code>b:&quot;工作 笔记&quot;</code>；分区：<code>s:归档</code></li>" +
            "<li>字段前缀不区分大小写，重复过滤取交集，仅输入过滤条件可列出页面。</li>" +
            "<li>单字也搜索正文；只搜标题请使用 t:。</li></ul>" +
            "<p>采用大小写不敏感的子串匹配，尚未实现拼音、纠错、OR/NOT 和语义搜索。</p>";

        /// <summary>
        /// English syntax list mirrors the Chinese one item by item; a rule added to one is not
        /// copied to the other.
        /// </summary>
        private static readonly string Syntax_En =
            "<h1>Search syntax</h1>" +
            "<ul><li>Space means AND: <code>budget meeting</code></li>" +
            "<li>Exact phrase: <code>&quot;project review&quot;</code></li>" +
            "<li>Title phrase: <code>t:&quot;project review&quot;</code></li>" +
            "<li>Notebook: <code>b:&quot;work notes&quot;</code>; section: <code>s:archive</code></li>" +
            "<li>Field prefixes are case-insensitive; repeated filters intersect. Filters alone list matching pages.</li>" +
            "<li>Single characters search title and body. Use t: for title-only.</li></ul>" +
            "<p>Matching is substring-based, case-insensitive; pinyin, typo correction, OR/NOT and semantic search are not implemented.</p>";

        /// <summary>
        /// Incremental-refresh explanation; the five-minute retry delay and five-failure limit are
        /// only described here, not applied.
        /// </summary>
        private static readonly string Rebuild_Zh =
            "<h1>增量刷新</h1>" +
            "<p>“重建索引”保留有效缓存，仅读取缺失、修改、失败页面，或调整上限后的截断页面。层级刷新成功后移除已删除和排除页面。</p>" +
            "<p>失败保留旧正文并标记过期。重试按钮跳过五分钟重试等待；连续五次失败结束本批。RPC 超时暂停采集，需重新连接 OneNote。</p>" +
            "<p>设置中可暂停/继续。进行中的原生调用无法强制中断，暂停后不再开始新读取。检测到上次中断的读取记录时，下次启动自动暂停。</p>";

        /// <summary>
        /// English refresh text, returned for "feat_rebuild" in "en" mode.
        /// </summary>
        private static readonly string Rebuild_En =
            "<h1>Incremental refresh</h1>" +
            "<p>Rebuild Index keeps valid cached text and reads only missing, changed, failed or previously truncated pages with a changed size limit. Removed/excluded pages are removed after a successful hierarchy refresh.</p>" +
            "<p>Failed reads keep older text, marked stale. Retry bypasses the five-minute page retry delay. Five consecutive failures end the batch. An RPC timeout suspends collection until OneNote reconnects.</p>" +
            "<p>Use Pause/Resume in Settings. An executing native RPC cannot be aborted; no new reads are scheduled while paused. A leftover interrupted-read marker pauses collection on the next connection.</p>";

        /// <summary>
        /// Settings and coverage text. Its figures, the 50ms minimum, 256KB UTF-8 budget and 200
        /// listed pages, describe behaviour elsewhere and are not checked against it.
        /// </summary>
        private static readonly string Settings_Zh =
            "<h1>设置与覆盖率</h1>" +
            "<p>先保存配置，再使用刷新按钮。全文采集和自动刷新独立控制。页间隔最少 50ms。新配置的正文上限默认 256KB，按 UTF-8 字节计量。</p>" +
            "<p>完整正文：已成功读取、时间戳最新且未截断。待处理：需要读取的页面，失败和过期数量可能与其重叠。截断页不计为完整；提高上限可重新采集。</p>" +
            "<p>未完成明细显示前 200 页的名称、路径与错误，双击可打开。最近同步时间仅表示层级刷新，不表示所有正文已完成。内存为共享托管堆，非插件独占内存。</p>";

        /// <summary>
        /// English settings text, returned for "settings" in "en" mode.
        /// </summary>
        private static readonly string Settings_En =
            "<h1>Settings and coverage</h1>" +
            "<p>Save changes before using refresh buttons. Full-text collection and automatic refresh have independent switches. The page delay has a 50ms minimum. The UTF-8 text budget defaults to 256KB for new configurations.</p>" +
            "<p>Complete: current, successful and untruncated page text. Pending: pages needing reads; failed and stale counts may overlap this count. Truncated pages are not complete; raise the limit to re-read them.</p>" +
            "<p>Pending details shows up to 200 page names, paths and errors; double-click to navigate. Last sync means hierarchy refresh time, not full-text completion. Memory is the shared managed heap, not exclusive add-in usage.</p>";

        /// <summary>
        /// FAQ text. Backslashes are doubled for C#, so each path shows single backslashes, and the
        /// %AppData% token is shown as written, not expanded.
        /// </summary>
        private static readonly string Faq_Zh =
            "<h1>常见问题</h1>" +
            "<p>搜不到时先检查全文开关、覆盖率、排除项、失败/过期/截断页面及刷新时间。当前只采集文本段落，不含图片 OCR、手写和附件内容。</p>" +
            "<p>V1 缓存迁移保留正文，但旧格式不能证明正文完整性，所以标记待验证，成功重读后更新。异常 XML 算失败，不当作空白页面。</p>" +
            "<p>数据：%AppData%\\OneNoteSearch\\index；日志：%AppData%\\OneNoteSearch\\logs\\onenotesearch.log。插件只读笔记，不上传内容。</p>";

        /// <summary>
        /// English FAQ returned for "faq" in "en" mode; it is a separate literal from Faq_Zh and is
        /// kept in step by hand.
        /// </summary>
        private static readonly string Faq_En =
            "<h1>FAQ</h1>" +
            "<p>Missing results? Check full-text collection, coverage, exclusions, stale/failed/truncated pages and refresh time. The add-in currently indexes text paragraphs, not OCR, ink or attachment contents.</p>" +
            "<p>V1 cache is migrated without losing text, but is marked unverified until re-read. A malformed response is a failure, never a successfully empty page.</p>" +
            "<p>Data: %AppData%\\OneNoteSearch\\index. Logs: %AppData%\\OneNoteSearch\\logs\\onenotesearch.log. Notes are read-only and no content is uploaded.</p>";
    }
}
