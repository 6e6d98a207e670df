/*
 * Holds the fixed lowercase strings that name the app types: agent, plugin, helper and winre.
 */
using System;

namespace OSRIUtils
{
    #region txt structs definition
    public struct ExcaliburAppType
    {
        public static readonly String Agent = "agent";
        public static readonly String Plugin = "plugin";
        public static readonly String Helper = "helper";
        public static readonly String WinreUtility = "winre";
    }
    #endregion txt structs definition
}
