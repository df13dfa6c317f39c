/*
 * Turns a column value into bytes for an attachment file: a byte array passes through unchanged,
 * and anything else becomes UTF-8 text.
 */
using System.Text;
using System.Data.SqlClient;

namespace Mailing.App_code
{
    public class Helper
    {
        public static byte[] ObjectToByteArray(object obj)
        {
            if (obj == null)
                return null;

            byte[] bytes = obj as byte[];
            if (bytes != null)
                return bytes;

            return Encoding.UTF8.GetBytes(obj.ToString());
        }
    }
}
