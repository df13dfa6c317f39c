/*
 * Test helpers that share one process-wide state: the current directory, the Maildir at
 * /tmp/mailing/maildir/new, an in-memory log and the maildb and monitoring catalogs. Test
 * parallelization is disabled because of this. Reset puts all of it back before a test, and Sql,
 * Mails and Logged read it back afterwards. Folder and BusySmtp set up a working folder and an
 * SMTP peer for one test. Account builds one XML account element for EmailConfig.xml.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net.Appender;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mailing.Tests
{
    /// The SQL Server stand-in, the SMTP sink's Maildir and the log, as the tests see them.
    static class Support
    {
        public static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Holds every logged event in memory so Logged can return the rendered messages; Reset
        /// clears it.
        /// </summary>
        static readonly MemoryAppender Log = new MemoryAppender();

        static Support()
        {
            // Runs once before any member is used, so every log4net event from the code under test
            // lands in Log.
            log4net.Config.BasicConfigurator.Configure(Log);
        }

        /// Working folder back to the build output, sink and log emptied, the tables of maildb emptied.
        public static void Reset(params string[] tables)
        {
            // Folder moves the current directory to a temporary folder, so Reset moves it back to
            // Home first.
            Directory.SetCurrentDirectory(Home);
            foreach (var file in Directory.GetFiles("/tmp/mailing/maildir/new"))
                File.Delete(file);
            Log.Clear();
            foreach (var table in tables)
                Sql(table == "monitoring_alertes" ? "monitoring" : "maildb", "delete from " + table);
        }

        /// Runs SQL on a catalog of the stand-in; gives the first column of each row.
        public static List<object> Sql(string db, string sql, params SqlParameter[] parameters)
        {
            // The connection string is looked up by catalog name, so config must hold entries
            // named maildb and monitoring.
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings[db].ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddRange(parameters);
                var values = new List<object>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        values.Add(reader[0]);
                return values;
            }
        }

        public static string[] Mails() =>
            Directory.GetFiles("/tmp/mailing/maildir/new").Select(File.ReadAllText).ToArray();

        public static string Logged() => string.Join("\n", Log.GetEvents().Select(e => e.RenderedMessage));

        /// Makes a new working folder, with the given EmailConfig.xml when there is one.
        public static string Folder(string emailConfig = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "App_Data"));
            if (emailConfig != null)
                File.WriteAllText(Path.Combine(folder, "App_Data", "EmailConfig.xml"), emailConfig);
            // Relative paths such as App_Data/EmailConfig.xml now resolve inside the new folder.
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        /// An SMTP server on the loopback that answers each recipient "450 mailbox busy"; gives its port.
        public static int BusySmtp()
        {
            // Port 0 lets the OS choose a free port, which is read back at the end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (true)
                    try
                    {
                        // Clients are served one at a time; an IOException from a dropped
                        // connection is swallowed so the loop keeps accepting.
                        using (var client = listener.AcceptTcpClient())
                        using (var reader = new StreamReader(client.GetStream()))
                        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                        {
                            writer.WriteLine("220 busy");
                            for (string line; (line = reader.ReadLine()) != null;)
                                writer.WriteLine(line.StartsWith("RCPT") ? "450 4.2.1 Mailbox busy" : line.StartsWith("QUIT") ? "221 bye" : "250 ok");
                        }
                    }
                    catch (IOException) { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static string Account(string name, string mailtype, string password = "mailing") =>
            $"<{name}><smtp>127.0.0.1</smtp><port>2525</port><user>mailing</user><password>{password}</password>" +
            $"<ssl>false</ssl><email>{name}@mailer.example</email><mailtype>{mailtype}</mailtype></{name}>";
    }
}
