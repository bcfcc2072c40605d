/*
 * Checks the common phrase text rules and the draft view model that applies them and a caller's
 * gate before a phrase can be submitted.
 */
using MellaRix.Settings.ViewModels.CommonPhrases;
using Xunit;

namespace MellaRix.Settings.Tests.ViewModels
{
    public class CommonPhraseRuleTests
    {
        [Fact]
        public void ContentIsCountedInVisibleCharacters()
        {
            // The emoji takes two UTF-16 chars, so string Length would give 4; CountContent counts
            // 3 visible characters.
            Assert.Equal(3, CommonPhraseTextRules.CountContent("a😀好"));
            Assert.True(CommonPhraseTextRules.IsValidContent(new string('好', 5000)));
            // 5000 characters is the last accepted length, and one more is refused.
            Assert.False(CommonPhraseTextRules.IsValidContent(new string('好', 5001)));
            // Content made only of whitespace is invalid.
            Assert.False(CommonPhraseTextRules.IsValidContent(" \n"));
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("dz", true)]
        [InlineData("d1", false)]
        [InlineData("地址", false)]
        [InlineData("abcdefghijklmnopq", false)]
        public void TriggerCodesAreOptionalAsciiLetters(string code, bool valid)
        {
            Assert.Equal(valid, CommonPhraseTextRules.IsValidInputCode(code));
        }

        [Fact]
        public void ADraftSubmitsOnlyValidFieldsWhileTheGateIsOpen()
        {
            bool open = true;
            // The last argument is the gate; flipping open later changes CanSubmit without
            // touching any field.
            var draft = new CommonPhraseDraftViewModel(null, "", "", () => open);
            Assert.False(draft.CanSubmit);

            draft.Content = "我的地址";
            draft.InputCode = "d-z";
            // The hyphen is flagged as an invalid character and blocks submission even though the
            // content is valid.
            Assert.True(draft.HasInvalidInputCodeCharacters);
            Assert.False(draft.CanSubmit);

            draft.InputCode = "dz";
            Assert.True(draft.CanSubmit);
            Assert.True(draft.HasUserModifiedInputCode);
            open = false;
            Assert.False(draft.CanSubmit);
        }
    }
}
