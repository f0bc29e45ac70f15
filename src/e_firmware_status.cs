namespace hipro2_update
{
    public enum e_firmware_status
    {
        Release = 0,
        Beta,
        
    }
}
