namespace Intel.DAL.MasterFrame.Utils
{
    public static class MasterFrameStarter
    {
        /// <summary>The longest Quit() waits for the graceful tear-down signal.</summary>
        public const int TearDownDelayMs = 5000;
    }
}
