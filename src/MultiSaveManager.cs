/*
 * Runs a console menu that keeps a local folder in step with a Subversion repository through
 * SharpSvn. The local path, repository URL and login are read from the application settings into
 * static fields once, when the class is first used. Option 1 checks out the head revision of the
 * URL into that path. Option 2 schedules everything under the path for addition and then commits
 * it. Each operation opens its own SvnClient, prints its outcome and returns a success flag that
 * Main ignores.
 */
using System;
using System.Linq;

namespace KSPMsM
{
    using System.Configuration;
    using System.Net;

    using SharpSvn;

    public class MultiSaveManager
    {

        private static string path = ConfigurationManager.AppSettings["path"];

        private static string url = ConfigurationManager.AppSettings["url"];

        private static string user = ConfigurationManager.AppSettings["user"];

        private static string password = ConfigurationManager.AppSettings["password"];

        private static bool commit()
        {
            // The format pairs a 24-hour clock with an AM/PM marker, so a commit at 14:05:09 is
            // logged as "14:05:09 PM".
            var ca = new SvnCommitArgs { LogMessage = "Save add from Ksp MsM at " + DateTime.Now.ToString("HH:mm:ss tt") };

            SvnCommitResult r;

            using (var client = new SvnClient())
            {
                try
                {
                    // Credentials are set only here; checkout runs with the client's default
                    // authentication.
                    client.Authentication.DefaultCredentials = new NetworkCredential(user, password);

                    // Force lets the add go ahead even when path or items under it are already
                    // versioned, so new unversioned files inside them are still scheduled.
                    client.Add(path, new SvnAddArgs { Force = true });

                    client.Commit(path, ca, out r);

                    // A null result means there was nothing to commit.
                    if (r != null)
                    {
                        Console.WriteLine("Successfully commited revision " + r.Revision + " Warns : " + ca.Warnings);

                    }
                    else
                    {

                        Console.WriteLine("No changes have been made to working copy since it was checked out.");

                    }

                    // True is returned both when a revision was created and when nothing changed.
                    return true;
                }
                catch (SvnException e)
                {
                    Console.WriteLine(e.Message + "Error: " + e.SvnErrorCode + Environment.NewLine);
                }
                
            }

            return false;
        }

        private static bool checkout()
        {

            SvnUpdateResult
                r; // used to obtain info on what was checked out in the working copy

            var cA =
                new SvnCheckOutArgs { Revision = SvnRevision.Head };

            using (var client = new SvnClient())
            {

                try
                {
                    // A malformed URL throws UriFormatException here, which the second catch
                    // handles.
                    var uri = new SvnUriTarget(url); // try to open the repository's URI

                    // the variable r now holds information on what was checked out
                    if (client.CheckOut(uri, path, cA, out r))
                    {

                        Console.WriteLine("Successfully checked out. Warns : " + cA.Warnings);
                        return true;
                    }
                }
                catch (SvnException e)
                {
                    Console.WriteLine(e.Message);
                }
                catch (UriFormatException e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            return false;

        }

        private static void Main(string[] args)
        {

            int i = 0;

            Console.WriteLine("Welcome to KSP Multi-Save Manager ! (SVN)");

            while (true)
            {

                Console.Write("\n\n");

                Console.Write(
                    "Choose an option : \n\n1 - Obtain the save \n2 - Update the repository \n3 - Quit KSP MsM\n\n>");

                // Any non-numeric line, including an empty one, ends the loop and the program;
                // numbers other than 1 to 3 simply redisplay the menu.
                if (!int.TryParse(Console.ReadLine(), out i))
                {
                    break;
                }
                else
                {
                    switch (i)
                        {
                            case 1:
                                checkout();
                                break;
                            case 2:
                                commit();
                                break;
                            case 3:
                                // Return is used because a break here would only leave the switch,
                                // not the loop.
                                return;
                        }
                   
                }

            }

        }

    }

}
