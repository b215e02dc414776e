using System;

namespace LandaLin.Core.Utility
{
    /// <summary>
    /// The staff permissions of an account (its specialOps), which its token carries.
    /// </summary>
    [Flags]
    public enum SpecialOpsFlags
    {
        Admin = 1,
        MDSManagement = 2,
        ThemeManagement = 4,
        AccessMdsForAllViewsAndFeatures = 8,
        CanBuildTheme = 16,
    }
}
