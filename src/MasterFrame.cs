namespace Intel.DAL.MasterFrame.Utils
{
    public static class MasterFrame
    {
        /// <summary>The last MasterFrameServer instance that finished initializing.</summary>
        public static IMasterFrameServer MasterFrameServer { get; set; }
    }
}
