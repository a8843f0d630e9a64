/*
 * Runs the revtool executable end to end through the shared SvnWorkingCopy fixture, which xUnit
 * builds once for the class and passes to the constructor. Each test starts the tool in the trunk,
 * branch or outside folder with some arguments and checks its exit code, standard output and
 * standard error. Most checks go through AssertPrints, which requires exit code 0 and exactly one
 * output line. Keyword-editing checks go through Edit, which rewrites AssemblyInfo.txt in trunk
 * before every run, so earlier edits never leak into later ones.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace revtool.Tests {
    public class ProgramTests : IClassFixture<SvnWorkingCopy> {
        readonly SvnWorkingCopy svn;

        public ProgramTests (SvnWorkingCopy svn) {
            this.svn = svn;
        }

        /// <summary>
        /// Appends "\n" to the expected text, so the tool must print exactly that one
        /// newline-terminated line and succeed.
        /// </summary>
        void AssertPrints (string dir, string expected, params string[] args) {
            var r = svn.Run(dir, args);
            Assert.Equal(0, r.Code);
            Assert.Equal(expected + "\n", r.Out);
        }

        [Fact]
        public void DefaultPrintsVersionLabelAndRevision () {
            // Trunk's pack.info carries the beta label; the branch's pack.info has none. Both
            // checkouts are at revision 2.
            AssertPrints(svn.Trunk, "1.4.2-beta_r2");
            AssertPrints(svn.Branch, "1.4.2_r2");
        }

        [Theory]
        [InlineData("-V", "1.4.2")]
        [InlineData("-L", "1.4.2-beta")]
        [InlineData("-R", "r2")]
        [InlineData("-N", "2")]
        public void PrintsOnePart (string option, string expected) {
            AssertPrints(svn.Trunk, expected, option);
        }

        [Fact]
        public void LabelReplacesPackLabel () {
            // The -l value rc1 takes the place of beta from pack.info.
            AssertPrints(svn.Trunk, "1.4.2-rc1_r2", "-l", "rc1");
        }

        [Fact]
        public void SnapshotLabelComesFromTheCheckout () {
            // plain.info has no label, so -s adds one that depends on the checkout: trunk here,
            // branch in the next line.
            AssertPrints(svn.Trunk, "1.4.2-trunk_r2", "-s", "--pack-file", "plain.info");
            AssertPrints(svn.Branch, "1.4.2-branch_r2", "-s");
            // A label in pack.info wins over the snapshot.
            AssertPrints(svn.Trunk, "1.4.2-beta_r2", "-s");
        }

        [Theory]
        [InlineData("1.4.2_r2", "--pack-file", "plain.info")]
        [InlineData("1.4.2_r2", "plain.info")]
        [InlineData("1.4.2", "-V", "--", "plain.info")]
        public void ReadsThePackFileGiven (string expected, params string[] args) {
            // The pack file may be named with --pack-file or as a bare operand, and "--" ends the
            // options so plain.info is still read as the operand.
            AssertPrints(svn.Trunk, expected, args);
        }

        [Fact]
        public void FormatKeepsBracketPartOnlyWithLabel () {
            // The bracketed "[-{3}]" part appears only when a label exists: beta on trunk, rc1
            // with -l, and nothing on the branch.
            var format = "{0}.{1}.{2}[-{3}]_r{4}";
            AssertPrints(svn.Trunk, "1.4.2-beta_r2", "-f", format);
            AssertPrints(svn.Trunk, "1.4.2-rc1_r2", "-f", format, "-l", "rc1");
            AssertPrints(svn.Branch, "1.4.2_r2", "-f", format);
        }

        /// <summary>
        /// Writes empty $Pack: $ and $Rev: $ keywords, runs -e on the file with the extra args,
        /// requires a silent success, and returns the rewritten text.
        /// </summary>
        string Edit (params string[] args) {
            var file = Path.Combine(svn.Trunk, "AssemblyInfo.txt");
            File.WriteAllText(file, "v=$Pack: $\nr=$Rev: $\n");
            var r = svn.Run(svn.Trunk, new[] { "-e", file }.Concat(args).ToArray());
            Assert.Equal(0, r.Code);
            Assert.Equal("", r.Out + r.Err);
            return File.ReadAllText(file);
        }

        [Fact]
        public void EditWritesPackAndRevKeywords () {
            // With no part option both keywords are filled. -V fills only Pack, with the label. -R
            // fills only Rev.
            Assert.Equal("v=$Pack: 1.4.2-beta $\nr=$Rev: 2 $\n", Edit());
            Assert.Equal("v=$Pack: 1.4.2-rc1 $\nr=$Rev: $\n", Edit("-V", "-l", "rc1"));
            Assert.Equal("v=$Pack: $\nr=$Rev: 2 $\n", Edit("-R"));

            // A missing target only produces a warning with exit code 0, and the file is not
            // created.
            var missing = Path.Combine(svn.Trunk, "missing.txt");
            var r = svn.Run(svn.Trunk, "-e", missing);
            Assert.Equal(0, r.Code);
            Assert.StartsWith("[warn]Arquivo inexistente", r.Err);
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void QuietDropsMessages () {
            // Outside is not a working copy and nope.info does not exist, so both parts fall back
            // to 0.0.0_r0. -q keeps standard error empty.
            var r = svn.Run(svn.Outside, "-q", "--pack-file", "nope.info");
            Assert.Equal(0, r.Code);
            Assert.Equal("0.0.0_r0\n", r.Out);
            Assert.Equal("", r.Err);
        }

        [Fact]
        public void HelpHasHeaderOperandAndFooter () {
            var r = svn.Run(svn.Trunk, "--help");
            Assert.Equal(0, r.Code);
            Assert.StartsWith("Ferramenta de inferência de versão de projeto do Visual Studio.\n", r.Out);
            Assert.Contains("revtool Opções ARQUIVO\n", r.Out);
            Assert.Contains("Operando:\n  ARQUIVO\n          Caminho do arquivo pack.info.\n", r.Out);
            Assert.EndsWith("Copyleft (ɔ) - All rights reversed.\n", r.Out);
        }

        [Fact]
        public void ErrorPathsReportAndExit () {
            // A missing pack file only warns: the version becomes 0.0.0, but the revision still
            // comes from trunk.
            var r = svn.Run(svn.Trunk, "--pack-file", "nope.info");
            Assert.Equal(0, r.Code);
            Assert.Equal("0.0.0_r2\n", r.Out);
            Assert.StartsWith("[warn]O arquivo não foi detectado: nope.info", r.Err);

            r = svn.Run(svn.Outside);
            Assert.Equal("0.0.0_r0\n", r.Out);
            Assert.Contains("[error]Não foi possível obter a revisão do subversion.", r.Err);

            var bad = Path.Combine(svn.Outside, "bad.info");
            // The version after "revtool/" is not numeric, so it fails the pattern check.
            File.WriteAllText(bad, "pack\nrevtool/versao-1\n");
            r = svn.Run(svn.Outside, bad);
            Assert.Contains("[error]O número de versão não corresponde ao padrão esperao: versao-1", r.Err);

            r = svn.Run(svn.Trunk, "-x");
            // 1001 & 0xFF is 233, the low byte an unknown option's exit status is expected to
            // match. Nothing goes to standard output.
            Assert.Equal(1001 & 0xFF, r.Code);
            Assert.Equal("", r.Out);
            Assert.StartsWith("[error]Argumento não esperado: -x", r.Err);
        }
    }
}
