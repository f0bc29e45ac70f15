namespace hipro2_update
{
    // progress labels of STM32_bootloader
    public static class StringResources
    {
        public const string strConnect = "Connecting";
        public const string strConnected = "Connected";
        public const string strUnprotectFlash = "Removing the flash protection";
        public const string strEraseFlash = "Erasing flash";
        public const string strWriteFlash = "Writing flash";
        public const string strVerifyFlash = "Verifying flash";
        public const string strUpdateVersion = "Updating the version";
        public const string strProtectFlash = "Protecting flash";
        public const string strStartProgram = "Starting the program";
    }
}
