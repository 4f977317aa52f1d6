/*
 * Returns the Base64 text of a string's UTF-8 bytes, e.g. "A" gives "QQ==".
 */
using System;
using System.Text;

namespace PrintHelper
{
    public static class PrintFunction
    {
        //文本的 UTF-8 字节转 Base64
        public static string EnBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
