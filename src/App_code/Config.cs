/*
 * Reads application settings and an XML file of email account settings, loaded into a DataSet in
 * which each table stands for one account. EmailAccount_Number counts those tables and Getconfig
 * reads one column of the first row of a chosen table. Both reload the file on every call through
 * XmlToDataSet, which logs and returns null when the file is missing or unreadable. Failed lookups
 * return 0, "0" or null rather than throwing, except in Keyint.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

namespace Mailing.App_code
{
public class Config {
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

		public static string EmailsXmlFile()
    {
        // The path is built from the process's current working directory, so it depends on where
        // the process was started, not where the assembly lives.
        return System.IO.Directory.GetCurrentDirectory() + "/App_Data/EmailConfig.xml";
    }

    public static string LognoEmail(string key)
    {
        string returnvalue = "";

            if (ConfigurationManager.AppSettings.Get(key)!=null)
            {
                returnvalue = ConfigurationManager.AppSettings.Get(key).ToString();
            }
            else
            {
                // A missing key yields the string "0", never null or empty.
                returnvalue = "0";
            }
        

        return returnvalue;
    }


        public static int Keyint(string Key, int Defaultvalue)
        {
            int returnvalue;
            // Only an absent key falls back to Defaultvalue; a present but non-numeric value makes
            // int.Parse throw a FormatException to the caller.
            if (ConfigurationManager.AppSettings.Get(Key) != null)
                returnvalue = int.Parse(ConfigurationManager.AppSettings.Get(Key));
            else
                returnvalue = Defaultvalue;
            return returnvalue;
        }
  public static int EmailAccount_Number() {
    try {
        if (System.IO.File.Exists(EmailsXmlFile())) {
            DataSet DS = XmlToDataSet(EmailsXmlFile());
            // If XmlToDataSet returned null, this line throws and the catch below turns that into
            // 0, the same answer as a missing file.
            int returnvalue = DS.Tables.Count;
            DS.Dispose();
            return returnvalue;
        } else {
            log.Error(string.Format("Fichier Xml {0} non trouvé.",Config.EmailsXmlFile()));
            return 0;
        }
    } catch (Exception) {
        return 0;
    }

}


        public static string Getconfig(int compte, string col) {
            try {
                if (System.IO.File.Exists(EmailsXmlFile())) {

                    //config Xml
                    DataSet DS = XmlToDataSet(EmailsXmlFile());
                    DataTable table = DS.Tables[compte];
                    // Only the first row is read. An out-of-range account index, an empty table or
                    // an unknown column throws here and ends in the catch, which logs and returns
                    // null.
                    DataRow row = table.Rows[0];
                    DataColumn column = table.Columns[col];
                    DS.Dispose();
                    return row[column].ToString();

                } else {
                    log.Error("Fichier Xml des comptes Emails non trouvé dans le chemin suivant: " + EmailsXmlFile());
                    return null;
                }

            } catch (Exception) {
                log.Error(string.Format("Erreur lors de la tentative de la lecture de la config Email dans Getconfig({0},{1})",compte,col));
                return null;
                }
        }

        public static DataSet XmlToDataSet(string path) {

            if (System.IO.File.Exists(path)) {
                using (DataSet dataSet = new DataSet()) {
                    try {
                        using (System.Xml.XmlReader objXmlReader = System.Xml.XmlReader.Create(path,new System.Xml.XmlReaderSettings())) {
                            dataSet.ReadXml(objXmlReader);
                        }
                        return dataSet;
                    }

                    catch (Exception ex) {
                        log.Error(string.Format("Erreur de chargement du fichier Xml {0} : {1}",path,ex.Message.ToString()));
                        dataSet.Clear();
                        return null;
                    }


                }
            } else {

                log.Error("Fichier Xml des comptes Emails non trouvé dans le chemin suivant: " + EmailsXmlFile());
                return null;

            }
        }


    }
}
