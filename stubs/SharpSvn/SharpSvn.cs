// Stand-in for SharpSvn, whose NuGet package carries only Windows native runtimes: just the members
// that MultiSaveManager calls, each handing its work on to the svn command of Debian's subversion.
using System;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace SharpSvn
{
    public class SvnException : Exception
    {
        public SvnException(Match error) : base(error.Groups[2].Value)
        {
            SvnErrorCode = int.Parse(error.Groups[1].Value);
        }

        /// <summary>
        /// Holds the number as an int here, where SharpSvn gives a value of its SvnErrorCode enum.
        /// </summary>
        public int SvnErrorCode { get; }
    }

    public class SvnRevision
    {
        public static readonly SvnRevision Head = new SvnRevision { Name = "HEAD" };

        public string Name { get; private set; }
    }

    public class SvnUriTarget
    {
        public SvnUriTarget(string url)
        {
            Uri = new Uri(url);
        }

        public Uri Uri { get; }
    }

    public class SvnClientArgs
    {
        /// <summary>
        /// What svn printed on its error stream for a call that succeeded.
        /// </summary>
        public string Warnings { get; internal set; }
    }

    public class SvnCheckOutArgs : SvnClientArgs
    {
        public SvnRevision Revision { get; set; }
    }

    public class SvnAddArgs : SvnClientArgs
    {
        public bool Force { get; set; }
    }

    public class SvnCommitArgs : SvnClientArgs
    {
        public string LogMessage { get; set; }
    }

    public class SvnUpdateResult
    {
    }

    public class SvnCommitResult
    {
        public long Revision { get; internal set; }
    }

    public class SvnAuthentication
    {
        public NetworkCredential DefaultCredentials { get; set; }
    }

    public class SvnClient : IDisposable
    {
        public SvnAuthentication Authentication { get; } = new SvnAuthentication();

        public bool CheckOut(SvnUriTarget target, string path, SvnCheckOutArgs args, out SvnUpdateResult result)
        {
            // Passes no credentials, so DefaultCredentials reach svn only on commit, while
            // SharpSvn applies them to every call the client makes.
            Run(args, "checkout", "-r", args.Revision.Name, target.Uri.AbsoluteUri, path);
            result = new SvnUpdateResult();
            return true;
        }

        public bool Add(string path, SvnAddArgs args)
        {
            Run(args, "add", args.Force ? "--force" : "--depth=infinity", path);
            return true;
        }

        public bool Commit(string path, SvnCommitArgs args, out SvnCommitResult result)
        {
            var c = Authentication.DefaultCredentials;
            var m = Regex.Match(Run(args, "commit", "-m", args.LogMessage, "--username", c.UserName, "--password", c.Password, "--no-auth-cache", path), @"Committed revision (\d+)");
            result = m.Success ? new SvnCommitResult { Revision = long.Parse(m.Groups[1].Value) } : null;
            return true;
        }

        /// <summary>
        /// Releases nothing here, where SharpSvn frees its native client.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Runs svn and returns its output; a failure throws svn's last error.
        /// </summary>
        private static string Run(SvnClientArgs args, params string[] arguments)
        {
            var info = new ProcessStartInfo("svn", arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("--non-interactive");

            using (var p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                if (p.ExitCode != 0)
                {
                    throw new SvnException(Regex.Match(error.Result, @"E(\d+): (.*)", RegexOptions.RightToLeft));
                }

                args.Warnings = error.Result;
                return output;
            }
        }
    }
}
