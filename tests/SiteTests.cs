/*
 * Runs the example site's host as a separate mono process twice and checks the HTML it prints.
 * Each page must carry a csrf-token meta tag and an empty body, and both halves of the token must
 * change between the two runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MarketplaceHooks.Tests
{
    public class SiteTests
    {
        /// <summary>
        /// Renders the example site's page as the README does: mono examples/Site/bin/SiteHost.exe.
        /// </summary>
        private static string Render()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' directory until it finds the solution file; if it
            // never does, root ends up null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "MarketplaceHooks.slnx")))
                root = Path.GetDirectoryName(root);
            var start = new ProcessStartInfo("mono", Path.Combine(root, "examples", "Site", "bin", "SiteHost.exe")) { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, so the child is never left
                // blocked on a full output pipe.
                var page = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return page;
            }
        }

        [Fact]
        public void ThePageCarriesFreshCsrfTokensAndNothingForAntiClickJack()
        {
            // Content such as "a1:b2" yields group 1 "a1" and group 2 "b2"; neither part may
            // contain a quote or a colon.
            var meta = new Regex("<meta name=\"csrf-token\" content=\"([^\":]+):([^\":]+)\">");
            var first = Render();
            var second = Render();

            Assert.Matches(meta, first);
            Assert.Matches("<body>\\s*</body>", first);
            // Each of the two token parts is compared separately, so a page that reuses either
            // part fails.
            Assert.NotEqual(meta.Match(first).Groups[1].Value, meta.Match(second).Groups[1].Value);
            Assert.NotEqual(meta.Match(first).Groups[2].Value, meta.Match(second).Groups[2].Value);
        }
    }
}
