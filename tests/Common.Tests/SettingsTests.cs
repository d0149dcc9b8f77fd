/*
 * Checks that DataProtector turns a secure string holding non-ASCII text into different text and
 * back into the same plain string.
 */
using Common.Settings;
using Common.Util;
using Xunit;

namespace Common.Tests;

public class SettingsTests
{
    [Fact]
    public void DataProtector_UnprotectGivesBackWhatWasProtected()
    {
        string protectedText = DataProtector.Protect("Pässwort 1!".ToSecureString());

        Assert.NotEqual("Pässwort 1!", protectedText);
        Assert.Equal("Pässwort 1!", DataProtector.Unprotect(protectedText).ToPlainString());
    }
}
