namespace Mellaza.Managers
{
    /// <summary>
    /// Item numbers of the TranslationManager strings (ITEM&lt;number&gt;= lines of Strings\&lt;lang&gt;.ini).
    /// </summary>
    public static class Strings
    {
        public const int APP_NAME = 1;
    }
}
