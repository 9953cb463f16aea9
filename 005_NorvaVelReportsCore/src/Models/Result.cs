/*
 * Outcome of an operation: a success flag with either a message or an error list. Outside this
 * assembly it can be made only through the static factory methods, because the constructors are
 * internal.
 */
using System.Linq;

namespace NorvaVel.Reports.Core.Models
{
    public class Result
    {
        internal Result(bool succeeded, System.Collections.Generic.IEnumerable<string> errors)
        {
            Succeeded = succeeded;
            // ToArray copies the errors at creation, so later changes to the source sequence do
            // not show here. This constructor leaves Message null, and the message constructor
            // leaves Errors null.
            Errors = errors.ToArray();
        }

        internal Result(bool succeeded, string msg)
        {
            Succeeded = succeeded;
            Message = msg;
        }

        public bool Succeeded { get; private set; }

        public string[] Errors { get; private set; }
        public string Message { get; private set; }

        public static Result Success(string msg)
        {
            return new Result(true, msg);
        }

        public static Result Success()
        {
            return new Result(true, string.Empty);
        }

        public static Result Failure(System.Collections.Generic.IEnumerable<string> errors)
        {
            return new Result(false, errors);
        }

        public static Result Failure(string msg)
        {
            return new Result(false, msg);
        }
    }
}
