// Stand-in for the util library Velneto.RISr2.Lib.util, which cannot be had here.
using System;

namespace Velneto.RISr2.Lib.util
{
    public static class EnumExtensions
    {
        public static string DisplayName(this Enum value)
        {
            return value.ToString();
        }
    }
}
