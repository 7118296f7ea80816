/*
 * Exception that UploadPanel looks for, thrown directly or as an inner exception, and shows with
 * its own message.
 */
using System;

namespace Uploader
{
    public class NorbenorException: Exception
    {
        public NorbenorException(string message): base(message)
        {            
        }

        public override string Message
        {
            get
            {
                return base.Message;
            }
        }
    }
}
