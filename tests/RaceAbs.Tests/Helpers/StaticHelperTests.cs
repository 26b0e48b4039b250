using System.Text.RegularExpressions;
using RaceAbsViewMvvm.Helpers;
using Xunit;

namespace RaceAbs.Tests.Helpers
{
    /// <summary>
    /// The value patterns of the data types, against values as the parameter pages show them.
    /// </summary>
    public class StaticHelperTests
    {
        [Fact]
        public void HexPatternTakesValuesOfSeveralDigits()
        {
            Assert.Matches(new Regex(StaticHelper.DataTypeDict["Hex"]), "00-50-03-3A");
        }
    }
}
