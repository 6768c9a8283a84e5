/*
 * Records one error with an id, the exception message, stack trace, time stamp and app id.
 */
using System;

namespace BRINOFEN.Base.Models.Logging
{
    public class ErrorLogModel : IContentNode
    {
        public string Id { get; set; }
        public string ExceptionMessage { get; set; }
        public string StackTrace { get; set; }
        public DateTime DateStamp { get; set; }
        public string AppId { get; set; }
    }
}
