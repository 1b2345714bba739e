/*
 * Checks the naming rules of the model. Dataset.IsValidName says whether a name is acceptable and
 * passes back a repaired name through its out parameter, which equals the input when the name is
 * accepted. Base.IsValidName refuses names that contain path or wildcard characters.
 */
using GARRETRA.EC.Directory.Model;
using Xunit;

namespace Tests
{
    public class NameRulesTests
    {
        /// <summary>
        /// In these cases a leading blank is trimmed and a leading digit becomes an underscore.
        /// Hyphens and spaces become underscores, "_data_" is replaced by "_RESV_", and the
        /// 36-character name is cut to its first 32 characters.
        /// </summary>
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

        /// <summary>
        /// Spaces and dots pass, as "report 1.txt" shows, while any one of the slash, backslash,
        /// colon, question mark, star, quote, angle brackets or bar makes a name invalid.
        /// </summary>
        [Theory]
        [InlineData("report 1.txt", true)]
        [InlineData("a/b", false)]
        [InlineData("a\\b", false)]
        [InlineData("c:d", false)]
        [InlineData("what?", false)]
        [InlineData("x*", false)]
        [InlineData("say \"hi\"", false)]
        [InlineData("<a>", false)]
        [InlineData("a|b", false)]
        public void BaseIsValidNameRefusesPathCharacters(string name, bool valid)
        {
            Assert.Equal(valid, Base.IsValidName(name));
        }
    }
}
