/*
 * Defines the status codes of the native Compute Manager layer. Error values count downward from
 * fixed bases, with each group confined to its own block of values.
 */
namespace Obrotro.RedirectionManager.Native
{
    /// <summary>
    /// Enumeration of Compute Manager status codes.
    /// </summary>
    internal enum CCMResult
    {
        CCM_OK = 0,

        /// <summary>
        /// Codes count down from 0xFFFF (65535): UNEXPECTED is 65535, UNINITIALIZED is 65534, and
        /// so on down to UNTRUSTED_PROCESS at 65521.
        /// </summary>
        CCM_ERROR_BASE                  = 0xFFFF,
        CCM_ERROR_UNEXPECTED            = (CCM_ERROR_BASE - 0),
        CCM_ERROR_UNINITIALIZED         = (CCM_ERROR_BASE - 1),
        CCM_ERROR_COMMUNICATION         = (CCM_ERROR_BASE - 2),
        CCM_ERROR_OUT_OF_MEMORY         = (CCM_ERROR_BASE - 3),
        CCM_ERROR_INVALID_ARGUMENT      = (CCM_ERROR_BASE - 4),
        CCM_ERROR_AUTHORIZATION_FAILED  = (CCM_ERROR_BASE - 5),
        CCM_ERROR_CONNECTION_NOT_FOUND  = (CCM_ERROR_BASE - 6),
        CCM_ERROR_SESSION_NOT_FOUND     = (CCM_ERROR_BASE - 7),
        CCM_ERROR_APPLICATION_NOT_FOUND = (CCM_ERROR_BASE - 8),
        CCM_ERROR_ATTRIBUTE_NOT_FOUND   = (CCM_ERROR_BASE - 9),
        CCM_ERROR_SRP_NOT_ENABLED       = (CCM_ERROR_BASE - 10),
        CCM_ERROR_DEAD                  = (CCM_ERROR_BASE - 11),
        CCM_ERROR_INITIALIZATION_FAILED = (CCM_ERROR_BASE - 12),
        CCM_ERROR_ALREADY_INITIALIZED   = (CCM_ERROR_BASE - 13),
        CCM_ERROR_UNTRUSTED_PROCESS     = (CCM_ERROR_BASE - 14),

        /// <summary>
        /// 0xFFFF + 1 - 0x1000 = 0xF000 (61440), the lower limit of the 0x1000-wide block for the
        /// group above.
        /// </summary>
        CCM_ERROR_BOTTOM                = (CCM_ERROR_BASE + 1 - 1*0x1000),

        /// <summary>
        /// The next group starts just below at 0xEFFF (61439). WINDOW_POSITION shares that value,
        /// and POST_MESSAGE is 61431.
        /// </summary>
        CCMSE_ERROR_BASE                     = (CCM_ERROR_BOTTOM - 1),
        CCMSE_ERROR_WINDOW_POSITION          = CCMSE_ERROR_BASE,
        CCMSE_ERROR_RESIZING_APPLICATION     = (CCMSE_ERROR_BASE - 1),
        CCMSE_ERROR_DRIVER_NOT_LOADED        = (CCMSE_ERROR_BASE - 2),
        CCMSE_ERROR_PROPERTY                 = (CCMSE_ERROR_BASE - 3),
        CCMSE_ERROR_SCALING                  = (CCMSE_ERROR_BASE - 4),
        CCMSE_ERROR_KB                       = (CCMSE_ERROR_BASE - 5),
        CCMSE_ERROR_MOUSE                    = (CCMSE_ERROR_BASE - 6),
        CCMSE_ERROR_HEADLESS_DISABLED        = (CCMSE_ERROR_BASE - 7),
        CCMSE_ERROR_POST_MESSAGE             = (CCMSE_ERROR_BASE - 8),

        /// <summary>
        /// 0xEFFF + 1 - 0x1000 = 0xE000 (57344), again a 0x1000-wide block.
        /// </summary>
        CCMSE_ERROR_BOTTOM                   = (CCMSE_ERROR_BASE + 1 - 1*0x1000),

        /// <summary>
        /// 0x3FFF is 16383. RSTRAY is 16382, so no other member shares the base value.
        /// </summary>
        CCM_CLIENT_ERROR_BASE                = 0x3FFF,
        CCM_CLIENT_RSTRAY_ERROR              = (CCM_CLIENT_ERROR_BASE - 1),

        /// <summary>
        /// A lower limit of 1 keeps client codes above CCM_OK (0).
        /// </summary>
        CCM_CLIENT_ERROR_BOTTOM              = 1,
    }
}
