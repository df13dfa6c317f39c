namespace Mailing
{
    class Program
    {
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            App_code.Email.SendAllMails();
        }
    }
}
