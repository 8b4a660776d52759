/*
 * String constants for virtual channel names; VC_INVALID is the value the Controller treats as "no
 * channel, no thread".
 */
using System;

namespace Obrotro.RedirectionManager
{
    static class Constants
    {
        public static String VC_INVALID = "--INVALID--";
        public static String VC_CTXGUSB = "CTXGUSB";
        public static String VC_CTXICA = "CTXICA ";
        public static String VC_CTXIME = "CTXIME ";
        public static String VC_CTXWC = "CTXWC  ";
    }
}
