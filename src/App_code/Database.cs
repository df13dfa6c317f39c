/*
 * Reads and updates SQL Server databases listed in the application's connection strings, chosen by
 * position (iconnect) or, for alerts, by the name "monitoring". Readers pass a stored procedure
 * name to GetdataFromDatabase or SQL text to GetdataFromDb; each opens a connection, fills a
 * DataSet and returns its first table, or logs an error and returns null. The write methods each
 * open their own connection, run one parameterized statement, and log the connection name with the
 * affected row count; their exceptions are logged and not rethrown. Rows inserted by
 * UpdateInvitationWithoutEmail are what both invitation queries use to leave out pairs already
 * reported.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Mailing.App_code {
    public class Database {

        public static int DBnumber() {
            try {
                // The connection-string count is returned only when the configuration file exists
                // on disk; a missing file or any exception gives 0.
                if (System.IO.File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)) {
                    return ConfigurationManager.ConnectionStrings.Count;
                }else
                {
                log.Error(string.Format("Config File {0} not Found",AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
                return 0;
                }
            }
            catch (Exception ex) {
                log.Error(ex.Message.ToString() + ";" + ex.InnerException?.ToString() );
                return 0;
            }
        }

        public static System.Data.DataTable GetCustomersUrls(int iconnect)
        {
            // top 1 with no ORDER BY returns a single row, with no fixed choice among matching
            // ones.
            return GetdataFromDb("select top 1 email,url_drabenia,url_superdi from tab_clients_cloud where db <> 'Qnet_ADT'", iconnect);
        }

        public static System.Data.DataTable GetDbAlerts() {
            // The first check in GetdataFromDatabase passes when index 0 holds a non-empty string,
            // or else when the named string is non-empty; because Str is set, the query always
            // runs on the connection named monitoring.
            return GetdataFromDatabase("usp_alertes_sql",0,"monitoring");
        }

        public static System.Data.DataTable GetSurveystosend(int iconnect) {
            return GetdataFromDatabase("usp_enquete_to_send",iconnect);
        }

        public static System.Data.DataTable GetEmailstosend(int iconnect) {
            return GetdataFromDatabase("usp_get_mails_to_send",iconnect);
        }

        public static System.Data.DataTable GetAppointstosend(int iconnect) {
            return GetdataFromDatabase("usp_get_appointments_to_send",iconnect);
        }

        public static System.Data.DataTable GetOtherMailstosend(int iconnect) {
            return GetdataFromDatabase("usp_get_other_mails_to_send",iconnect);
        }


        public static void UpdatefromOtherEmail(int id,int iconnect) {
            try {
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString)) {
                    connection.Open();
                    // sent=1 marks the row handled. datesent takes the application server's local
                    // clock through DateTime.Now, whereas UpdateInvitationWithoutEmail uses the
                    // database's getdate().
                    SqlCommand myCommand = new SqlCommand("update  tab_mails_to_send_drabenia set sent=1,datesent=@datesent where id=@id",connection);
                    myCommand.CommandType = CommandType.Text;
                    myCommand.Parameters.AddWithValue("@datesent", System.DateTime.Now);
                    myCommand.Parameters.AddWithValue("@id", id);
                    // The affected count is only logged, so zero rows for an unknown id is not
                    // treated as an error here or in the other write methods.
                    int affect = myCommand.ExecuteNonQuery();
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    string mystr = "{0} update  tab_mails_to_send_drabenia set sent=1 where id={1}, affected row(s):{2}";
                    log.Info(string.Format(mystr,db,id,affect));

                    myCommand.Dispose();
                    connection.Close();
                }
            }
            catch (Exception ex) {
                // The catch reads the connection name again just for the log line and swallows the
                // exception, so the caller gets no sign that the update failed.
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                log.Error(string.Format("{0} ;UpdatefromOtherEmail ;{1}",db,ex.Message.ToString()));
            }
        }

        public static void UpdatefromSurveys(int id,int iconnect) {
            try {
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString)) {
                    connection.Open();
                    // Surveys are marked through result=1 rather than a sent flag.
                    SqlCommand myCommand = new SqlCommand("update  tab_enquete_sent set result=1 where id=@id",connection);
                    myCommand.CommandType = CommandType.Text;
                    myCommand.Parameters.AddWithValue("@id", id);
                    int affect = myCommand.ExecuteNonQuery();
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    string mystr = "{0} update  tab_enquete_sent set result=1 where id={1}, affected row(s):{2}";
                    log.Info(string.Format(mystr,db,id,affect));
                    myCommand.Dispose();
                    connection.Close();
                }
            }
            catch (Exception ex) {
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                log.Error(string.Format("{0} ;UpdatefromSurveys ;{1}",db,ex.Message.ToString()));
            }
        }

        public static void UpdatefromInvitations(int id,int iconnect) {
            try {
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString)) {
                    connection.Open();
                    SqlCommand myCommand = new SqlCommand("update  tab_invitations set sent=1 where id=@id",connection);
                    myCommand.CommandType = CommandType.Text;
                    myCommand.Parameters.AddWithValue("@id", id);
                    int affect = myCommand.ExecuteNonQuery();
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    string mystr = "{0} update  tab_invitations set sent=1 where id={1}, affected row(s):{2}";
                    log.Info(string.Format(mystr,db,id,affect));
                    myCommand.Dispose();
                    connection.Close();
                }
            }
            catch (Exception ex) {
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                log.Error(string.Format("{0} ;UpdatefromInvitations ;{1}",db,ex.Message.ToString()));

            }
        }
        public static void UpdateInvitationWithoutEmail(string Nreunion,string MatPres,string Destination,int iconnect) {
            string SqlCmd = "";
            try {
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString)) {
                    connection.Open();
                    // The left joins in GetInvitationsWithoutEmails and
                    // GetInvitationsWithoutEmails_Historique match rows with sent=1 on NR and mat.
                    // After this insert, that meeting and employee pair drops out of both queries.
                    SqlCmd = "insert into tab_ReunionMissingEmail(NR,mat,sent,datesent,destination) values(@nr,@mat,1,getdate(),@destination)";
                    SqlCommand myCommand = new SqlCommand(SqlCmd,connection);
                    myCommand.CommandType = CommandType.Text;
                    // A parameter whose Value is C# null counts as not supplied and makes the
                    // command fail, so nulls are sent as DBNull.
                    myCommand.Parameters.AddWithValue("@nr", (object)Nreunion ?? DBNull.Value);
                    myCommand.Parameters.AddWithValue("@mat", (object)MatPres ?? DBNull.Value);
                    myCommand.Parameters.AddWithValue("@destination", (object)Destination ?? DBNull.Value);
                    int affect = myCommand.ExecuteNonQuery();
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    // The placeholders are out of numeric order: {1} is Nreunion, {3} is MatPres
                    // and {2} is the affected count.
                    string mystr = "{0} insert into tab_ReunionMissingEmail(NR,mat,sent,datesent) values({1},{3}: affectedrow {2}";
                    log.Info(string.Format(mystr,db,Nreunion,affect,MatPres));
                    myCommand.Dispose();
                    connection.Close();
                }
            }
            catch (Exception ex) {
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                // SqlCmd is declared before the try so the catch can log it. It is still empty if
                // the failure comes before assignment, for example when the connection fails to
                // open.
                log.Error(string.Format("{0} ;UpdateInvitationWithoutEmail ;{1};{2}",db,ex.Message.ToString(),SqlCmd));

            }
        }

        public static void DeletefromMailhisto(int id,int iconnect) {
            try {
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString)) {
                    connection.Open();
                    // The row is deleted rather than flagged, so it cannot be read back from
                    // mail_histo afterwards.
                    SqlCommand myCommand = new SqlCommand("delete from mail_histo where idmailhisto=@id",connection);
                    myCommand.CommandType = CommandType.Text;
                    myCommand.Parameters.AddWithValue("@id", id);
                    int affect = myCommand.ExecuteNonQuery();
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    string mystr = "{0}update utilisateur set emailsent=1 where id== {1} . Affected Record(s) :{2}";
                    log.Info(string.Format(mystr,db,id,affect));
                    myCommand.Dispose();
                    connection.Close();
                }
            }
            catch (Exception ex) {
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                log.Error(string.Format("{0} ;DeletefromMailhisto ;{1}",db,ex.Message.ToString()));
            }
        }

        public static void UpdateAlertDb(int Id) {
            string SqlCmd = "";
            try {
                // Uses the connection named monitoring, the same one GetDbAlerts reads from.
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["monitoring"].ConnectionString)) {
                    connection.Open();
                    SqlCmd = "update monitoring_alertes set sent=1 where Id=@Id";
                    SqlCommand myCommand = new SqlCommand(SqlCmd,connection);
                    myCommand.CommandType = CommandType.Text;
                    myCommand.Parameters.AddWithValue("@Id", Id);
                    int affect = myCommand.ExecuteNonQuery();
                    string db = ConfigurationManager.ConnectionStrings["monitoring"].Name;
                    string mystr = "{0} update monitoring_alertes set sent=1 where Id={1}, affectedrow {2}";
                    log.Info(string.Format(mystr,db,Id,affect));
                    myCommand.Dispose();
                    connection.Close();
                }
            }
            catch (Exception ex) {
                string db = ConfigurationManager.ConnectionStrings["monitoring"].Name;
                log.Error(string.Format("{0} ;UpdateAlertDb ;{1};{2}",db,ex.Message.ToString(),SqlCmd));
            }
        }


        /// <summary>
        /// Builds one row per organizer with an address containing '@'. Each row lists, as an HTML
        /// table, the invitees whose address lacks '@' and who have no sent record in
        /// tab_ReunionMissingEmail. Unlike GetInvitationsWithoutEmails, there is no date filter, so
        /// past meetings count too. The CTE numbers rows per mat across all organizers and keeps
        /// R#=1, so an employee invited by two organizers is listed under only one of them, with no
        /// fixed choice. STRING_AGG needs SQL Server 2017 or later.
        /// </summary>
        public static System.Data.DataTable GetInvitationsWithoutEmails_Historique(int iconnect) {
            try {
                // The STRING_AGG separator closes each row but the last, which is closed before the
                // fixed '</table>'.
                return GetdataFromDb("with cte as( select e2.nompre[nom_decle],e2.adresse_mail[mail_declencheur], e.mat,e.nompre, row_number() over(partition by e.mat order by e.mat)R# from PresentR p inner  join employe e on p.mat = e.mat     inner  join reunion r on p.nreunion = r.nreunion inner join employe e2 on r.matdecl = e2.mat left outer join tab_ReunionMissingEmail t on p.nreunion = t.nr and p.mat = t.mat  and t.sent = 1 where isnull(e.adresse_mail, '') not like '%@%' and e2.adresse_mail like '%@%'  and t.nr is null group by e2.nompre,e2.adresse_mail,e.mat,e.nompre)  select[nom_decle],mail_declencheur,  '<table border=1 bordercolor=\"silver\" cellspacing=0 style=\"font - size: 12px;\"><tr bgcolor=\"silver\"> <th>Matricule</th><th>  Nom Prénom</th></tr> ' +STRING_AGG(' <tr><td> ' + mat + ' </td><td> ' + nompre, ' </td ></tr> ') +' </td ></tr> </table>' [invites]   from cte where r#=1  group by [nom_decle],mail_declencheur",iconnect);
            }
            catch (Exception ex) {
                // GetdataFromDb already catches query errors and returns null, so this catch only
                // sees what escapes it, such as the connection-string lookup.
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                log.Error(string.Format("{0} ;GetInvitationsWithoutEmails ;{1}",db,ex.Message.ToString()));
                return null;
            }
        }


        public static System.Data.DataTable GetInvitationsWithoutEmails(int iconnect) {
            try {
                // Returns one arbitrary pending invitee per call, since top 1 has no ORDER BY, and
                // only for meetings dated today or later by the database clock. dateprev joins the
                // date cut to 10 characters, a space, and heuredeb cut to 5. participe and pronom
                // give 'e' and 'elle' when sexe is 0, and '' and 'il' for any other value,
                // including NULL, which never matches WHEN 0.
                return GetdataFromDb("select top 1 e2.nompre,e2.adresse_mail[mail_declencheur],r.nreunion,r.ordrejour,p.mat, e.nompre,e.adresse_mail,  convert(varchar(10),cast(dateprev as date))+ ' ' +convert(varchar(5),heuredeb)[dateprev],case(e.sexe)  when 0 then 'e' else '' end [participe],case(e.sexe) when 0 then 'elle' else 'il' end [pronom]  from PresentR p inner   join employe e on p.mat = e.mat     inner  join reunion r on p.nreunion = r.nreunion   inner  join employe e2 on r.matdecl = e2.mat  left outer join tab_ReunionMissingEmail t on p.nreunion=t.nr and p.mat=t.mat and t.sent=1   where isnull(e.adresse_mail, '') not like '%@%'  and cast(dateprev as date) >= cast(getdate() as date)   and e2.adresse_mail like '%@%' and t.nr is null  ; ",iconnect);
            }
            catch (Exception ex) {
                string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                log.Error(string.Format("{0} ;GetInvitationsWithoutEmails ;{1}",db,ex.Message.ToString()));
                return null;
            }
        }

        public static System.Data.DataTable GetdataFromDatabase(string Proc,int iconnect,string Str = "") {
            // Because & and | are evaluated before && and ||, this reads as (index string not null
            // and not empty) || (Str not empty && named string not empty). With Str empty, the
            // named string is not looked up.
            if (ConfigurationManager.ConnectionStrings[iconnect].ConnectionString!=null & ConfigurationManager.ConnectionStrings[iconnect].ConnectionString!="" || !string.IsNullOrEmpty(Str) && ConfigurationManager.ConnectionStrings[Str].ConnectionString!="") {
                try {
                    SqlConnection connection;
                    // A non-empty Str takes priority over the index; with Str set, the index is
                    // used only in the check above and in the error log.
                    if (Str==null | Str=="") {
                        connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString);
                    } else {
                        connection = new SqlConnection(ConfigurationManager.ConnectionStrings[Str].ConnectionString);
                    }
                    // The connection is created outside the using so either branch can assign it;
                    // the using still disposes it when Open or Fill throws.
                    using (connection) {
                        connection.Open();
                        // The procedure is called with no parameters.
                        SqlCommand myCommand = new SqlCommand(Proc,connection);
                        myCommand.CommandType = CommandType.StoredProcedure;
                        SqlDataAdapter myDataAdapter = new SqlDataAdapter(myCommand);
                        DataSet myDataset = new DataSet();
                        myDataAdapter.Fill(myDataset);
                        myCommand.Dispose();
                        myDataAdapter.Dispose();
                        connection.Close();
                        // Only the first result set is returned. A procedure that returns no
                        // result set makes Tables[0] throw, which the catch turns into null.
                        return myDataset.Tables[0];
                    }
                }
                catch (Exception ex) {
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    log.Error(string.Format("{0} ;GetdataFromDatabase ;{1};{2}",db,Proc,ex.Message.ToString()));
                    return null;
                }
            }else {
                log.Error(string.Format("Connection String N° {0} not found in {1}",iconnect,AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
                return null;
            }

        }

        public static System.Data.DataTable GetdataFromDb(string Script,int iconnect) {
            // Only null is rejected here. An empty connection string passes this check, then fails
            // at Open inside the try and ends as a logged null.
            if (ConfigurationManager.ConnectionStrings[iconnect].ConnectionString!=null) {
                try {
                    using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[iconnect].ConnectionString)) {

                        connection.Open();
                        SqlCommand myCommand = new SqlCommand(Script,connection);
                        myCommand.CommandType = CommandType.Text;
                        SqlDataAdapter myDataAdapter = new SqlDataAdapter(myCommand);
                        DataSet myDataset = new DataSet();
                        myDataAdapter.Fill(myDataset);
                        myCommand.Dispose();
                        myDataAdapter.Dispose();
                        connection.Close();
                        return myDataset.Tables[0];
                    }
                }
                catch (Exception ex) {
                    string db = ConfigurationManager.ConnectionStrings[iconnect].Name;
                    // Errors are logged under the GetdataFromDatabase label, with the full script
                    // text.
                    log.Error(string.Format("{0} ;GetdataFromDatabase ;{1};{2}",db,Script,ex.Message.ToString()));
                    return null;
                }
            } else {
                log.Error(string.Format("Connection String N° {0} not found in {1}",iconnect,AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
                return null;
            }
        }

        /// <summary>
        /// Used by every method here. As a static field it is initialised before any method reads
        /// it, so its place at the end of the class does not matter.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

    }
}
