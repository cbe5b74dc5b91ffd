/*
 * Checks the allow-list for outside links: community and news addresses pass, while a scheme,
 * host, port, user part or impossible news path that differs from them is refused. It also checks
 * that opening a refused string gives a message and runs nothing.
 */
using CalreRix.KF.Launcher.Models;
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

public class ExternalLinkServiceTests
{
    [Theory]
    [InlineData("https://t.me/calrerix_oficial")]
    [InlineData("https://calrerix.example/killing-floor/2024/02/29/new-map")]
    [InlineData("https://calrerix.example/killing-floor/news/patch-notes")]
    public void CommunityAndNewsLinksAreAllowed(string url)
    {
        Assert.True(ExternalLinkService.IsAllowedLink(url));
        // The built-in fallback news link must pass too. It is checked in every case, so the
        // theory rows cannot make it go unnoticed.
        Assert.True(ExternalLinkService.IsAllowedLink(LauncherNews.Fallback.Link));
    }

    [Theory]
    [InlineData("https://calrerix.example/killing-floor/2024/02/30/new-map")]
    [InlineData("http://calrerix.example/killing-floor/news/a")]
    [InlineData("https://calrerix.example.evil/killing-floor/news/a")]
    [InlineData("https://calrerix.example:8443/killing-floor/news/a")]
    [InlineData("https://user@calrerix.example/killing-floor/news/a")]
    public void OtherLinksAreRefused(string url)
    {
        // The rows differ from allowed links in one respect each: plain HTTP, a longer host that
        // only begins with the allowed one, an explicit port, a user part, or a day that cannot
        // exist in its month.
        Assert.False(ExternalLinkService.IsAllowedLink(url));
    }

    [Fact]
    public void TryOpenOfRefusedLinkReturnsMessage()
    {
        var marker = Path.Combine(TestSupport.NewFolder(), "opened");

        // Had the string been run as a shell command, it would have created the marker file. Its
        // absence below shows that refusal executes nothing.
        Assert.False(new ExternalLinkService().TryOpen("/usr/bin/touch " + marker, out var error));

        Assert.Equal("Ссылка не входит в разрешённый список.", error);
        Assert.False(File.Exists(marker));
    }
}
