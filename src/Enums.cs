namespace DalmeTo
{
    /// <summary>
    /// Values match the Generation, Product_Type, Mcu_Type and Destination fields of a pack's file
    /// header. 0 names no generation, product or MCU: a file with Mcu_Type 0 applies to any MCU.
    /// </summary>
    public enum GENERATION : uint
    {
        GEN1 = 1,
        GEN2 = 2
    }

    public enum PRODUCT_TYPE : uint
    {
        UNDEFINED = 0,
        CUBE = 1,
        CLIP = 2,
        HUB = 3
    }

    public enum MCU_TYPE : uint
    {
        STM = 1,
        NXP = 2
    }

    /// <summary>
    /// The flash files follow on from 4, so ExtFlashFileUpdater takes Destination - 4 as the file
    /// index.
    /// </summary>
    public enum DESTINATION : uint
    {
        MCU = 1,
        RTX = 2,
        DANTE = 3,
        FLASH_FILE_0 = 4,
        FLASH_FILE_1,
        FLASH_FILE_2,
        FLASH_FILE_3,
        FLASH_FILE_4,
        FLASH_FILE_5,
        FLASH_FILE_6,
        FLASH_FILE_7
    }
}
