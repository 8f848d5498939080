/*
 * Models an error body: a top-level message and id, plus a list of errors that each name a
 * resource, field, code and message.
 */
using System.Collections.Generic;

namespace AzureFunction.Library.DTO.Base
{
    public class ErrorMessage
    {
        public string message { get; set; }
        public string messageId { get; set; }
        public List<Error> errors { get; set; }
    }

    public class Error
    {
        public string resource { get; set; }
        public string field { get; set; }
        public string code { get; set; }
        public string message { get; set; }
    }
}
