/*
 * Numbers the Apple device models this library tells apart, in blocks: small values for the older
 * iPod lines including Nano, 128 and up for Shuffle, the 1000s for iPod touch, the 2000s for
 * iPhone, and the 3000s, 4000s and 5000s for iPad lines. Every member's value is written out, so
 * adding or reordering members shifts no existing number. Code that compares or stores these as
 * integers depends on the numbers, not on the order of the members.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using LogLib;
using PlistLib;
using System.ServiceProcess;

using IPhoneConnector.Exceptions;
using Microsoft.Win32;

namespace IPhoneConnector.Enum
{
    #region Enums

    #region iPod Type

    /// <summary>
    /// iPod Family
    /// </summary>
    public enum IPodFamily
    {
        /// <summary>
        /// Zero, so this is also the value of an unset IPodFamily field and of default(IPodFamily).
        /// </summary>
        Unknown = 0,

        // In order from http://theiphonewiki.com/wiki/index.php?title=IPod_models
        iPod_Gen1_Gen2 = 1,
        iPod_Gen3 = 2,
        iPod_Mini = 3,
        iPod_Gen4 = 4,
        iPod_Gen4_2 = 5,
        iPod_Gen5 = 6,
        iPod_Nano_Gen1 = 7,
        /// <summary>
        /// The numbering has gaps here: 8, 10, 13 and 14 have no member, so casting those integers
        /// gives an unnamed value.
        /// </summary>
        iPod_Nano_Gen2 = 9,
        iPod_Classic = 11,
        iPod_Nano_Gen3 = 12,
        iPod_Nano_Gen4 = 15,
        iPod_Nano_Gen5 = 16,
        iPod_Nano_Gen6 = 17,
        iPod_Nano_Gen7 = 18,

        iPod_Shuffle_Gen1 = 128,
        iPod_Shuffle_Gen2 = 130,
        iPod_Shuffle_Gen3 = 132,
        iPod_Shuffle_Gen4 = 133,

        // iPhones/iPods Touch
        iOS_Device = 1000,
        iPod_Touch_1 = 1001,
        iPod_Touch_2 = 1002,
        iPod_Touch_3 = 1003,
        iPod_Touch_4 = 1004,
        iPod_Touch_5 = 1005,
        iPod_Touch_6 = 1006,
        iPod_Touch_7 = 1007,

        iPhone = 2001,
        iPhone_3G = 2002,
        iPhone_3GS = 2003,
        iPhone_4 = 2004,
        iPhone_4S = 2005,
        iPhone_5 = 2006,
        iPhone_5C = 2007,
        iPhone_5S = 2008,
        iPhone_6 = 2009,
        iPhone_6_Plus = 2010,
        iPhone_6S = 2011,
        iPhone_6S_Plus = 2012,
        /// <summary>
        /// The iPhone block jumps from 2012 to 2016, leaving 2013 to 2015 unassigned.
        /// </summary>
        iPhone_SE = 2016,
        iPhone_7 = 2017,
        iPhone_7_Plus = 2018,
        iPhone_8 = 2019,
        iPhone_8_Plus = 2020,
        iPhone_X = 2021,
        iPhone_XR = 2022,
        iPhone_XS = 2023,
        iPhone_XS_Max = 2024,
        iPhone_11 = 2025,
        iPhone_11_Pro = 2026,
        iPhone_11_Pro_Max = 2027,
        iPhone_SE_GEN2 = 2028,
        iPhone_12_Mini = 2029,
        iPhone_12 = 2030,
        iPhone_12_Pro = 2031,
        iPhone_12_Pro_Max = 2032,

        // iPads
        iPad_1 = 3001,
        iPad_2 = 3002,
        The_New_iPad = 3003,
        iPad_4 = 3004,
        iPad_Air = 3005,
        iPad_Air2 = 3006,
        iPad_Air3 = 3007,
        iPad_Air4 = 3008,

        // iPad mini
        iPad_mini = 4001,
        iPad_mini_2 = 4002,
        iPad_mini_3 = 4003,
        iPad_mini_4 = 4004,
        iPad_mini_5 = 4005,
        /// <summary>
        /// Full-size iPad 5 to 8 share the 4000 block with the iPad mini models, so a range test on
        /// 4001 to 4009 catches both.
        /// </summary>
        iPad_5 = 4006,
        iPad_6 = 4007,
        iPad_7 = 4008,
        iPad_8 = 4009,

        // iPad Pro
        iPad_Pro_12_9_GEN1 = 5001,
        iPad_Pro_9_7_GEN1 = 5002,
        iPad_Pro_12_9_GEN2 = 5003,
        iPad_Pro_10_5_GEN2 = 5004,
        iPad_Pro_12_9_GEN3 = 5005,
        iPad_Pro_11_GEN3 = 5006,
        iPad_Pro_11_GEN2 = 5007,
        iPad_Pro_12_9_GEN4 = 5008
    }

    #endregion

    #endregion

}
