namespace GarsaRel
{
    /// <summary>
    /// Controls what happens to remaining container requests when one of them fails.
    /// </summary>
    public enum ErrorAction
    {
        IGNORE = 0,    //Continue on error.
        STOP = 1,      //Stop running container requests on error.
        LOOP = 2       //Repeatedly run the container on all the targets until the user manually stops the container.
    }

    /// <summary>
    /// Values 5 to 10 are fixed byte patterns; the bits in each name are the byte repeated, for
    /// example 0x55 is 01010101.
    /// </summary>
    public enum EnumPatternType
    {
        RANDOM = 0,
        CRPAT = 1,
        CJTPAT = 2,
        CSPAT = 3,
        USER = 4,             //User Defined Pattern  
        PATTERN_00 = 5,       //Fixed Pattern 00
        PATTERN_55_01010101 = 6,  //Fixed Pattern 01010101
        PATTERN_5A_01011010 = 7,   //Fixed Pattern 01011010
        PATTERN_A5_10100101 = 8,   //Fixed Pattern A5
        PATTERN_AA_10101010 = 9,    //Fixed Pattern AA
        PATTERN_FF_11111111 = 10   //Fixed Pattern FF
    }

    /// <summary>
    /// The numeric values are what gets exchanged, so reordering or renumbering members changes
    /// which loopback is requested.
    /// </summary>
    public enum EnumLoopbackType
    {
        TEN_BIT_INTERNAL_LOOPBACK = 0,                  // Supported only for 82xx (Non-FCoE) / 84xx (*FCoE*)
        ONE_BIT_INTERNAL_LOOPBACK = 1,
        EXTERNAL_LOOPBACK_MAX_IO = 2,                   // Requires SERDES Loopback for 84xx/26xx, External Loopback for 82xx
        SPECIAL_ECHO_FCoE_LOOPBACK_252_IN_SIZE = 3,     // Testing only. Does not imply external SERDES or FABRIC loop. 84xx/82xx not supported.
        INTERNAL_LOOPBACK = 4,                          // Supported only for 82xx (Non-FCoE) / 84xx (*FCoE*)
        MAX_IO = 5
    }

    public enum EnumBeacon
    {
        BEACON_OFF = 0,
        BEACON_ON = 1
    }

    public enum EnumTargetType
    {
        FCP_Disk = 0,
        Tape = 1,
        Optical = 4, // DVD/CD etc.
        CDROM = 5,
        Changer = 6,
        RAID = 12,
        SAF_TE = 13, // SCSI Sep devices
        NVMe_Disk = 255, // NVMe device
        Device = 999   // BIN file based SCSI device

    }

    public enum CTDiagnoticsType
    {
        CT_PING_REQUEST = 1,
        CT_FABRIC_TRACEROUTE_REQUEST = 2
    }

    /// <summary>
    /// The values are codes, not speeds in gigabits: 10GB is 16, 16GB is 22, so they cannot be used
    /// for arithmetic on speed.
    /// </summary>
    public enum TargetLinkSpeed
    {
        SPEED_1GB = 1,
        SPEED_2GB = 2,
        SPEED_4GB = 4,
        SPEED_8GB = 8,
        SPEED_10GB = 16,
        SPEED_16GB = 22,
        SPEED_32GB = 50,
        SPEED_64GB = 100
    }

    /// <summary>
    /// Values follow the port mode codes, with gaps between 0x03, 0x7F and 0x81, so new members
    /// must keep these exact numbers.
    /// </summary>
    public enum EnumPortType         // refer Adapter Infomation: Supported port modes via ioctrl in FCTask.cpp
    {
        UNKNOWN = 0x00,  // MSDN refers 0x07000000
        NPort = 0x01,
        NLPort = 0x02,
        F_NLPort = 0x03,
        NXPort = 0x7F,
        FPort = 0x81,
        FLPort = 0x82,
        LTPort = 0x83,
        EPort = 0x84,
        BPort = 0x85
    }

    public enum EnumArchitecture
    {
        x86 = 0,
        x86_64 = 1,
        IA64 = 2,
        PPC = 3,
        PPCLE = 4
    }

    /// <summary>
    /// 2 is not used; ESXi is 3.
    /// </summary>
    public enum EnumOperatingSystem
    {
        Windows = 0,
        Linux = 1,
        Vmware_ESXi = 3
    }

    public enum EnumAdapterType
    {
        NIC = 1,
        FC_HBA = 2,
        iSCSI_HBA = 3,
        CNA = 6
    }

    public enum EnumAdapterPersonalityType
    {
        FC = 0,
        CNA = 1
    };

    public enum EnumAdapterConfigType
    {
        SERDES_REGION = 0,
        FIRMWARE_TABLE = 1
    };

    public enum SFPVendor
    {
        WTD = 2
    };

    public enum EnumConnectionMode
    {
        Point_to_Point = 1,
        Loop = 2
    };

    public enum EnumActivation
    {
        MONITOR_ONLY = 0,
        CONSERVATIVE = 1,
        MODERATE = 2,
        AGGRESSIVE = 3
    }

    public enum EnumAddressType
    {
        ADDRESSTYPE_PORT = 2,
        ADDRESSTYPE_PORTID = 3
    }

    public enum EnumDataSize
    {
        DataSize_8 = 8,
        DataSize_16 = 16,
        DataSize_32 = 32,
        DataSize_64 = 64,
        DataSize_128 = 128,
        DataSize_256 = 256,
        DataSize_512 = 512,
        DataSize_1024 = 1024,
        DataSize_2048 = 2048
    }

    public enum EnumLoopbackTestStatus
    {
        COMPLETE = 1,
        PARAM_ERROR = 2,
        LOOP_DOWN = 3,
        ERROR = 4
    }

    public enum EnumGetFECMode
    {
        FEC_DISABLED = 0,
        FEC_ENABLED = 1,
        FEC_NOT_APPLICABLE = 2
    }

    /// <summary>
    /// Unlike the reading enum, there is no not-applicable value when setting.
    /// </summary>
    public enum EnumSetFECMode
    {
        FEC_DISABLE = 0,
        FEC_ENABLE = 1
    }
}
