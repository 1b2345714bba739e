using GARRETRA.EC.Directory.Model;
using Xunit;

namespace Tests
{
    public class NameRulesTests
    {
        [Theory]
        [InlineData("CLASS", true, "CLASS")]
        [InlineData(" CLASS", false, "CLASS")]
        [InlineData("1abc", false, "_abc")]
        [InlineData("my-data set", false, "my_data_set")]
        [InlineData("_data_", false, "_RESV_")]
        [InlineData("abcdefghijabcdefghijabcdefghijabcdef", false, "abcdefghijabcdefghijabcdefghijab")]
        public void DatasetIsValidNameRepairsWhatItRefuses(string name, bool valid, string derived)
        {
            string derivedName;
            Assert.Equal(valid, Dataset.IsValidName(name, out derivedName));
            Assert.Equal(derived, derivedName);
        }

        [Fact]
        public void DatasetIsValidNameRefusesBlank()
        {
            string derivedName;
            Assert.False(Dataset.IsValidName("   ", out derivedName));
            Assert.Equal("", derivedName);
        }
    }
}
