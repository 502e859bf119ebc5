/*
 * Checks Redirector.Resolve against sample msedge command lines. Each case appends the arguments
 * to a fixed launcher prefix, passes a search engine name, and compares the decision's Kind and
 * Target.
 */
using EdgeManager;
using Xunit;

namespace EdgeManager.Tests
{
    /// <summary>Décisions du redirecteur sur les lignes de commande que Windows lui passe après --edge-redirect.</summary>
    public class RedirectorTests
    {
        /// <summary>
        /// Ends with a space so each case's arguments follow straight on; with empty arguments the
        /// command line ends on that space.
        /// </summary>
        private const string Prefix = "\"C:\\Program Files\\EdgeManager\\EdgeManager.exe\" --edge-redirect \"C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe\" ";

        [Theory]
        [InlineData("https://example.com/page", "bing", RedirectKind.OpenUrl, "https://example.com/page")]
        [InlineData("--single-argument microsoft-edge:?url=https%3A%2F%2Fexample.com%2Fa%3Fb%3D1", "bing", RedirectKind.OpenUrl, "https://example.com/a?b=1")]
        [InlineData("--single-argument microsoft-edge:?launchContext1=Microsoft.Windows.Search&url=https%3A%2F%2Fwww.bing.com%2Fsearch%3Fq%3Dm%C3%A9t%C3%A9o%2Bparis%26form%3DWNSGPH", "google", RedirectKind.OpenUrl, "https://www.google.com/search?q=m%C3%A9t%C3%A9o%20paris")]
        [InlineData("--single-argument microsoft-edge:?url=https%3A%2F%2Fwww.bing.com%2Fsearch%3Fq%3Dchat", "bing", RedirectKind.OpenUrl, "https://www.bing.com/search?q=chat")]
        [InlineData("--single-argument microsoft-edge:https://example.com/login?a=1&redirect_url=%2Fhome&url=https%3A%2F%2Fother.org", "bing", RedirectKind.OpenUrl, "https://example.com/login?a=1&redirect_url=%2Fhome&url=https%3A%2F%2Fother.org")]
        [InlineData("--no-startup-window --win-session-start https://example.com", "bing", RedirectKind.Silent, null)]
        [InlineData("", "bing", RedirectKind.NoticeLaunched, null)]
        [InlineData("--app-id=abc --profile-directory=Default", "bing", RedirectKind.NoticeUnsupported, null)]
        [InlineData("edge://settings", "bing", RedirectKind.NoticeUnsupported, "edge://settings")]
        [InlineData("example.org", "bing", RedirectKind.OpenUrl, "https://example.org/")]
        [InlineData("\"Z:\\absent\\fichier.pdf\"", "bing", RedirectKind.NoticeUnsupported, "Z:\\absent\\fichier.pdf")]
        public void Resolve_decides_from_the_msedge_command_line(string args, string engine, RedirectKind kind, string target)
        {
            // The engine name is passed separately, so the same Bing URL gives a Google or a Bing
            // target.
            var d = Redirector.Resolve(Prefix + args, engine);
            Assert.Equal(kind, d.Kind);
            Assert.Equal(target, d.Target);
        }
    }
}
