/*
 * Prints or stamps a version string built from a pack.info file and the Subversion working copy.
 * Main parses the command line into Opts, then shows help, rewrites $Pack and $Rev markers in a
 * file, or prints the version in one of several shapes. Both action paths call CollectVersion for
 * numbers and label from pack.info, then CollectRevision for the revision and a trunk or branch
 * hint, and then resolve the final label. The collectors report failures rather than throw,
 * leaving zero or null values, so output still goes ahead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Posix;

namespace revtool {
    class Program {

        /// <summary>
        /// Options container handed to Prompt.ParseArgs; the methods below read each property's On
        /// flag and, for the OptArg ones, its Value.
        /// </summary>
        [HelpHeader (
            "Ferramenta de inferência de versão de projeto do Visual Studio.",
            "",
            "A ferramenta permite inferir o número de versão a partir do arquivo pack.info",
            "e o número de revisão a partir do subversion, produzindo como saída o texto:",
            "",
            "  X.Y.Z-ROTULO_rR",
            "",
            "Exemplo:",
            "",
            "  1.4.2-alfa_r1245"
            )]
        [HelpFooter (
            "",
            "Copyleft (ɔ) - All rights reversed."
            )]
        class Opts {
            [Opt('V')] // v1 -- pega numero de versao do pack.info (sem sufixo)
            [Help("Imprime o número da versão sem informação de rótulo ou revisão, como em: 1.4.6")]
            public Opt PrintVersion { get; set; }

            [Opt('L')] // v2 -- pega numero de versao com sufixo
            [Help("Imprime o número da versão com rótulo mas sem informação de revisão, como em: 1.4.6-beta2")]
            public Opt PrintVersionLabel { get; set; }

            [Opt('R')]
            [Help("Imprime o número da revisão do subversion formatada.")]
            public Opt PrintRevision { get; set; }

            [Opt('N')] // v4 -- pega revisao (apenas numerico: XXXXX)
            [Help("Imprime apenas os digitos da revisão do subversion, sem formatação.")]
            public Opt PrintRevisionNumber { get; set; }

            [Opt('f'), OptArg("FORMATO")]
            [Help(
                "Permite definir o formato de impressão da versão no formato",
                "suportado pelo String.Format().",
                "Os parâmetros são repassados em ordem e substituídos pelo número",
                "correspondente entre chaves:",
                "",
                "  {0} - Versão Maior",
                "  {1} - Versão Menor",
                "  {2} - Revisão da Versão",
                "  {3} - Rótulo da Versão",
                "  {4} - Revisão do Subversion",
                "",
                "O delimitador [] pode ser usado para indicar uma parte presente",
                "apenas se o rótulo existir. Os caracters [] não são impressos e o",
                "conteúdo é omitido se o rótulo não existir.",
                "",
                "O formato padrão tem a forma:",
                "",
                "  {0}.{1}.{2}[-{3}]_r{4}"
                )]
            public OptArg Format { get; set; }

            [Opt('e'), OptArg("ARQUIVO")]
            [Help(
                "Edita um arquivo salvando nele a informação de versão e revisão.",
                "O texto procurado para substituição segue o padrão do subversion:",
                "",
                "  $Pack: $  -- Para a versão do pacote",
                "  $Rev: $   -- Para a revisão do código fonte",
                "",
                "Quando usado as demais opções são ignoradas."
                )]
            public OptArg Edit { get; set; }

            [Opt('l')]
            [Help(
                "Define um rótulo para a versão..",
                "",
                "No formato padrão o rótulo aparece no fim da versão, antes da revisão:",
                "",
                "  X.X.X-ROTULO_rX",
                "",
                "Exemplo:",
                "",
                "  1.2.5-Alfa_r1234"
                )]
            public OptArg Label { get; set; }

            [Opt('s')] // infere trunk ou branch
            [Help(
                "Infere uma versão SNAPSHOT.",
                "Quando ativado a versão recebe o rótulo `trunk' ou `branch'."
                )]
            public Opt InferSnapshot { get; set; }


            /// <summary>
            /// Has no option letter, only an operand name; CollectVersion uses its Value, or
            /// pack.info in the working directory when that Value is null.
            /// </summary>
            [OptArg("ARQUIVO"), Operand("ARQUIVO")]
            [Help(
                "Caminho do arquivo pack.info.",
                "Por padrão um arquivo chamado `pack.info' é usado."
                )]
            public OptArg PackFile { get; set; }

            [Opt('q')]
            [Help("Omite mensagens de erro.")]
            public Opt Quiet { get; set; }

            public Opt Help { get; set; }

        }

        static string AppName {
            get {
                return Assembly.GetExecutingAssembly().GetName().Name;
            }
        }

        /// <summary>
        /// Exit codes are 1001 when parsing fails, 1002 when the chosen action throws, and 0
        /// otherwise. Help takes priority over -e, which takes priority over printing.
        /// </summary>
        static int Main (string[] args) {
            Opts opts = null;
            try {
                opts = Prompt.ParseArgs<Opts>(args);
            }
            catch (Exception cause) {
                Prompt.PrintFault(cause, cause.Message);
                return 1001;
            }
            // Applied after parsing, so a parse failure is reported before -q can take effect;
            // from here on, anything written through Console.Error is discarded.
            if (opts.Quiet.On)
                Console.SetError(TextWriter.Null);
            try {
                if (opts.Help.On) {
                    Prompt.PrintHelp(opts);
                }
                else if (opts.Edit.On) {
                    EditVersion(opts);
                }
                else {
                    PrintVersion(opts);
                }
                return 0;
            }
            catch (Exception cause) {
                Prompt.PrintFault(cause, "Não foi possível coletar e imprimir informação de versão.");
                return 1002;
            }
        }

        /// <summary>
        /// Rewrites version markers in the -e file in place. -V alone edits only $Pack, -R or -N
        /// without -V edits only $Rev, and any other mix, including none of them, edits both.
        /// </summary>
        static void EditVersion (Opts opts) {
            int major; int minor; int small; string suffix; string revision;
            CollectVersion(opts, out major, out minor, out small, out suffix, out revision);
            int rev; string snapshot;
            CollectRevision(opts, out rev, out snapshot);

            // An explicit -l label wins; otherwise -s supplies trunk or branch only when pack.info
            // had no label.
            if (opts.Label.On)
                suffix = opts.Label.Value;
            else if (opts.InferSnapshot.On && suffix == null)
                suffix = snapshot;

            // %VAR% references in the path are expanded first; a missing file only produces a
            // warning, and nothing is written.
            var file = Environment.ExpandEnvironmentVariables(opts.Edit.Value);
            if (!File.Exists(file)) {
                Prompt.PrintWarn("Arquivo inexistente: {0}", file);
                return;
            }
            var content = File.ReadAllText(file);
            var version = string.Format("{0}.{1}.{2}", major, minor, small);
            // Null when there is no label, so concatenation adds nothing: version 1.4.2 with no
            // label yields "$Pack: 1.4.2 $".
            var sfx = (suffix != null) ? "-" + suffix : null;

            bool editVersion = true;
            bool editRevision = true;

            if (opts.PrintVersion.On && !opts.PrintRevision.On && !opts.PrintRevisionNumber.On)
                editRevision = false;
            if (!opts.PrintVersion.On)
                if (opts.PrintRevision.On || opts.PrintRevisionNumber.On)
                    editVersion = false;

            if (editVersion) {
                var newpack = "$Pack: " + version + sfx + " $";
                // The pattern matches from $Pack: up to the next $, so an existing "$Pack: 1.0.0
                // $" is replaced; every occurrence in the file is rewritten.
                content = Regex.Replace(content, @"[$]Pack:[^$]*[$]", newpack);
            }
            if (editRevision) {
                var newrev = "$Rev: " + rev + " $";
                content = Regex.Replace(content, @"[$]Rev:[^$]*[$]", newrev);
            }
            File.WriteAllText(file, content);
        }

        /// <summary>
        /// Prints one line. -f takes priority, then -V, -L, -R and -N in that order; with none of
        /// them, the version, label and revision form is printed.
        /// </summary>
        static void PrintVersion (Opts opts) {
            int major; int minor; int small; string suffix; string revision;
            CollectVersion(opts, out major, out minor, out small, out suffix, out revision);
            int rev; string snapshot;
            CollectRevision(opts, out rev, out snapshot);

            if (opts.Label.On)
                suffix = opts.Label.Value;
            else if (opts.InferSnapshot.On && suffix == null)
                suffix = snapshot;

            // Free format.
            if (opts.Format.On) {
                // A "[...]" part keeps its content without the brackets only when there is a label.
                var fmt = Regex.Replace(opts.Format.Value, @"\[([^\]]*)\]", (suffix != null) ? "$1" : "");
                // For example, take -f "{0}.{1}.{2}[-{3}]_r{4}" with version 1.4.2 and revision
                // 1245. Label beta prints 1.4.2-beta_r1245. With no label, the format first
                // shrinks to {0}.{1}.{2}_r{4} and prints 1.4.2_r1245.
                Prompt.WriteLine(string.Format(fmt, major, minor, small, suffix, rev));
                return;
            }
            var ver = string.Format("{0}.{1}.{2}", major, minor, small);
            // Null without a label, and string.Format renders null as empty, so the default output
            // is 1.4.2_r1245 or, with label beta, 1.4.2-beta_r1245.
            var sfx = (suffix != null) ? string.Format("-{0}", suffix) : null;
            var svn = string.Format("_r{0}", rev);

            // Version only.
            if (opts.PrintVersion.On) {
                Prompt.WriteLine(ver);
                return;
            }

            // Version with label.
            if (opts.PrintVersionLabel.On) {
                Prompt.WriteLine(string.Format("{0}{1}", ver, sfx));
                return;
            }

            // Formatted revision.
            if (opts.PrintRevision.On) {
                Prompt.WriteLine(string.Format("r{0}", rev));
                return;
            }

            // Raw revision number.
            if (opts.PrintRevisionNumber.On) {
                Prompt.WriteLine(rev);
                return;
            }

            // Version, label and revision.
            Prompt.WriteLine(string.Format("{0}{1}{2}", ver, sfx, svn));
        }


        /// <summary>
        /// Finds the first line that is exactly "pack", reads the next kept line, takes the text
        /// after its last slash and splits it into numbers, label and trailing part. The outputs
        /// start at 0 or null and keep those values when the file is missing, unmatched or
        /// unreadable; each such case is reported and returns false.
        /// </summary>
        static bool CollectVersion (Opts opts, out int major, out int minor, out int small, out string suffix, out string revision) {
            major = 0;
            minor = 0;
            small = 0;
            suffix = null;
            revision = null;
            // The groups are dotted digits, an optional alphanumeric label after "-", and anything
            // after "_"; "1.4.2-alfa_r1245" gives "1.4.2", "alfa" and "r1245".
            var regex = new Regex(@"^([\d.]+)(?:-([a-zA-Z\d]+))?(?:_(.*))?$");
            var file = opts.PackFile.Value ?? "pack.info";
            try {
                if (!File.Exists(file)) {
                    Prompt.PrintWarn("O arquivo não foi detectado: {0}", file);
                    return false;
                }
                // Text after # is dropped, blank results are skipped and trailing spaces are
                // trimmed, so "pack  # kind" becomes "pack". Leading spaces stay, so an indented
                // pack line does not match.
                var lines = File.ReadAllLines(file)
                    .Select(line => new { line, content = line.Split('#').First() })
                    .Where(a => !String.IsNullOrWhiteSpace(a.content))
                    .Select(a => a.content.TrimEnd())
                    .ToArray()
                    .Cast<string>()
                    .GetEnumerator();
                while (lines.MoveNext()) {
                    if (lines.Current == "pack") {
                        // Pack type line
                        lines.MoveNext();
                        var packinfo = lines.Current.Split('/').Last();
                        var m = regex.Match(packinfo);
                        if (!m.Success) {
                            Prompt.PrintFault(null, "O número de versão não corresponde ao padrão esperao: {0}", packinfo);
                            return false;
                        }
                        var numstr = m.Groups[1].Value.Split('.');
                        // Missing parts default to 0, so "libs/1.4" gives 1, 4, 0. An empty
                        // segment, as in "1..4", makes int.Parse throw, which the catch below
                        // reports.
                        major = int.Parse(numstr.First());
                        minor = int.Parse(numstr.Skip(1).FirstOrDefault() ?? "0");
                        small = int.Parse(numstr.Skip(2).FirstOrDefault() ?? "0");
                        suffix = m.Groups[2].Value;
                        // An absent label group has an empty value; turning it into null lets
                        // callers test for a label with a null check.
                        if (String.IsNullOrWhiteSpace(suffix))
                            suffix = null;
                        revision = m.Groups[3].Value;
                        return true;
                    }
                }
                Prompt.PrintFault(null, "Não foi possível detectar a versão no arquivo: {0}", file);
                return false;
            }
            catch (Exception cause) {
                Prompt.PrintFault(cause, "Impossível interpretar o arquivo: {0}", file);
                return false;
            }
        }

        /// <summary>
        /// Runs svn info in the current directory and scans its output. The revision comes from the
        /// "Revision:" line; any later line containing /trunk or /branches overwrites the snapshot
        /// hint, so the last such line decides. Errors are reported rather than thrown, leaving
        /// revision 0 and snapshot null.
        /// </summary>
        static void CollectRevision (Opts opts, out int revision, out string snapshot) {
            revision = 0;
            snapshot = null;
            try {
                using (var proc = new Process()) {
                    proc.StartInfo.FileName = "svn";
                    proc.StartInfo.Arguments = "info";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.Start();
                    var stdout = proc.StandardOutput.ReadToEnd();
                    var errout = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    if (proc.ExitCode == 0) {
                        // Splitting on both \r and \n handles either line ending; the empty pieces
                        // between them match none of the tests.
                        foreach (var line in stdout.Split('\n', '\r')) {
                            if (line.StartsWith("Revision:")) {
                                // "Revision: 1245" leaves " 1245" after the colon, which
                                // int.TryParse accepts despite the leading space. An unparsable
                                // value sets revision to 0, which is reported below.
                                int.TryParse((line.Split(':').Skip(1).FirstOrDefault() ?? "").TrimEnd(), out revision);
                            } else
                            if (line.Contains("/trunk")) {
                                snapshot = "trunk";
                            } else
                            if (line.Contains("/branches")) {
                                snapshot = "branch";
                            }
                        }
                        if (revision == 0)
                            Prompt.PrintFault(null, "Não foi possível detectar a revisão do subversion.");
                    }
                    else {
                        Prompt.PrintFault(null, "Não foi possível obter a revisão do subversion. \n" + errout);
                    }
                }
            }
            catch (Exception cause) {
                Prompt.PrintFault(cause, "Impossível obter informação do repositório subversion.");
            }
        }
    }
}
