using System.Globalization;

namespace CatUIPanel;

/// <summary>
/// Bilingual string picker. Caches the current language so it is not read from the game on every call.
///
/// Usage: <c>L10n.Pick("猫猫", "Cat")</c> — Chinese first, English second (the convention of this repository).
/// The cache is refreshed when the game's language changes.
/// 双语字符串选取器。缓存当前语言, 避免每次调用都去读游戏设置。
///
/// 用法: <c>L10n.Pick("猫猫", "Cat")</c> — 中文在前、英文在后 (本仓库约定)。
/// 游戏切换语言时刷新缓存。
/// </summary>
public static class L10n
{
    /// <summary>
    /// int.MinValue means "not read yet", so the first Pick reads the language lazily instead of
    /// treating any real LCID as cached.
    /// </summary>
    static int cachedLcid = int.MinValue;

    /// <summary>
    /// Returns true only when the language differs from the cached one, so callers re-apply texts
    /// only on a real switch.
    /// </summary>
    public static bool Refresh()
    {
        int lcid = ReadLcid();
        if (cachedLcid == lcid)
            return false;   // Nothing changed | 没有改变
        cachedLcid = lcid;
        return true;        // Switching languages | 切换语言
    }

    /// <summary>
    /// 取当前语言对应的那条字符串:
    /// - 中文 (<c>2052</c>) ⇒ 返回 <paramref name="zh"/>;
    /// - 其他一切语 (含 English) ⇒ 返回 <paramref name="en"/>.
    /// 任一参数为 null/空 时回退另一个。
    /// </summary>
    public static string Pick(string zh, string en)
    {
        if (cachedLcid == int.MinValue)
            Refresh();
        if (string.IsNullOrEmpty(zh)) return en ?? "";
        if (string.IsNullOrEmpty(en)) return zh;
        // Only exactly 2052 picks Chinese; any other LCID the game reports, including other
        // Chinese variants, picks English.
        return cachedLcid == 2052 ? zh : en;
    }

    static int ReadLcid()
    {
        try
        {
            // Use the game's localization once loaded, otherwise the saved option.
            // 本地化已加载时用它, 否则用存档的语言选项。
            if (Localization.Loaded)
                return Localization.CurrentLanguageLCID;
            return DSPGame.globalOption.languageLCID;
        }
        catch { /* Very early in loading | 加载极早段 */ }
        var cul = CultureInfo.CurrentUICulture.LCID;
        // The low 10 bits of a Windows LCID are the primary language; 0x04 is Chinese. 2052 &
        // 0x3FF and 1028 & 0x3FF are both 4, so any Chinese UI culture maps to 2052 and everything
        // else to 1033.
        return (cul & 0x3FF) == 0x04 ? 2052 : 1033;
    }
}
