/*
 * Sends mail from the command line: a test mail with no arguments, a mail with an attachment given
 * four or more, otherwise a plain mail from the first three.
 */
using System;
using Tools;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            Mail MailFunk = new Mail();
            if (args.Length == 0)
            {
                MailFunk.TestMail();
            }
            else if (args.Length > 3)
            {
                // Arguments after the fourth are ignored, and the result the send returns is
                // printed.
                Console.WriteLine(MailFunk.SendToWithAttachment(args[0], args[1], args[2], args[3], true));
            }
            else
            {
                Console.WriteLine(MailFunk.SendTo(args[0], args[1], args[2], true));
            }
        }
    }
}
