namespace AlteRel
{
    /// <summary>Log levels passed as the level argument of <see cref="Utils.LogMsg"/>.</summary>
    public static class LogLevel
    {
        public const int DEBUG = 10;
        public const int INFO = 25;
        public const int WARNING = 30;
        public const int ERROR = 40;
    }
}
