/*
 * Each test gets a fresh temporary folder holding a copy of the build output, a new svnadmin
 * repository whose only file, persistent.sfs, holds GAME, and an svnserve daemon on a loopback
 * port that accepts user player with password secret. Run rewrites the program's .config file in
 * that folder with the server URL and password, then feeds menu choices to dotnet KSPMsM.dll and
 * returns what it printed. Every process is started through Exec in that folder. Dispose kills the
 * daemon through its pid file and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KSPMsM.Tests
{
    /// <summary>
    /// Runs a copy of the built program as its users do, against a repository served on 127.0.0.1.
    /// </summary>
    public class MultiSaveManagerTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private readonly string url;

        public MultiSaveManagerTests()
        {
            // The program runs from this copy, so rewriting its config leaves the build folder
            // untouched.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }

            Exec("", "svnadmin", "create", "repo");
            File.WriteAllText(dir + "/repo/conf/svnserve.conf", "[general]\nauth-access=write\npassword-db=passwd\n");
            File.WriteAllText(dir + "/repo/conf/passwd", "[users]\nplayer=secret\n");
            // svnmucc reads the file's content from standard input, which Exec fills with GAME,
            // giving revision 1.
            Exec("GAME", "svnmucc", "-m", "init", "put", "/dev/stdin", "file://" + dir + "/repo/persistent.sfs");

            // Binding to port 0 lets the system pick a free port, and stopping the listener frees
            // that port for svnserve.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            url = "svn://127.0.0.1:" + port;
            // svnserve writes its process id to dir/pid, which Dispose reads.
            Exec("", "svnserve", "-d", "-r", dir + "/repo", "--listen-host", "127.0.0.1", "--listen-port", port, "--pid-file", "pid");
        }

        public void Dispose()
        {
            Process.GetProcessById(int.Parse(File.ReadAllText(dir + "/pid"))).Kill();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MenuShowsAgainUntilThreeOrNotANumber()
        {
            // 7 is not a menu choice, so the menu shows a second time; 3 ends the program, so no
            // further Choose may follow, and the trailing 1 is never acted on.
            Assert.Matches("^Welcome to KSP Multi-Save Manager ! \\(SVN\\)(?s).*Choose.*Choose[^C]*$", Run("7\n3\n1\n"));
            // An empty line is not a number and ends the program after the first menu.
            Assert.Single(Run("\n1\n").Split("Choose")[1..]);
            Assert.False(Directory.Exists(dir + "/save"));
        }

        [Fact]
        public void ObtainTheSave()
        {
            Assert.Contains("Successfully checked out.", Run("1\n"));
            Assert.Equal("GAME", File.ReadAllText(dir + "/save/persistent.sfs"));
        }

        [Fact]
        public void UpdateTheRepository()
        {
            Run("1\n");
            File.AppendAllText(dir + "/save/persistent.sfs", " edited");
            File.WriteAllText(dir + "/save/new.craft", "SHIP");
            // The first 2 commits the edit and the new file as revision 2; the second finds
            // nothing left to commit.
            Assert.Matches("(?s)commited revision 2.*No changes", Run("2\n2\n"));
            Assert.Equal("GAME edited", Exec("", "svnlook", "cat", "repo", "persistent.sfs"));
            Assert.Equal("SHIP", Exec("", "svnlook", "cat", "repo", "new.craft"));
        }

        [Fact]
        public void ErrorsArePrintedAndTheMenuGoesOn()
        {
            // x fails when SvnUriTarget builds its Uri, before svn is started.
            Assert.Matches("(?s)Invalid URI.*Choose", Run("1\n", "x"));
            // Committing with no checkout made: svn's message is followed by its error code.
            Assert.Matches("(?s)not a working copyError: 155007.*Choose", Run("2\n"));
            Run("1\n");
            File.AppendAllText(dir + "/save/persistent.sfs", " edited");
            // The wrong password makes svn fail with error 170001.
            Assert.Matches("(?s)Password incorrectError: 170001.*Choose", Run("2\n", url, "wrong"));
        }

        private string Run(string input, string url = null, string password = "secret")
        {
            var config = dir + "/KSPMsM.dll.config";
            // Swaps the URL and password written in the built config; a null url keeps this test's
            // server.
            File.WriteAllText(config, File.ReadAllText(AppContext.BaseDirectory + "KSPMsM.dll.config").Replace("svn://127.0.0.1/msm", url ?? this.url).Replace("secret", password));
            return Exec(input, "dotnet", "KSPMsM.dll");
        }

        private string Exec(string input, string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };

            using (var p = Process.Start(info))
            {
                // Closing the input after writing it all means the program reaches end of stream
                // after the last line.
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                return p.StandardOutput.ReadToEnd();
            }
        }
    }
}
