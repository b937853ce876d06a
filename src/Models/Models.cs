/*
 * Request and Response are plain data holders: a named command with its arguments and source
 * address, and a result with an error flag.
 */
namespace POPsService.Models
{
    public class Request
    {
        public string CommandName { get; set; }
        public object[] CommandData { get; set; }
        public string SourceAddress { get; set; }
    }

    public class Response
    {
        public bool CommandProcessError { get; set; }
        public object CommandResult { get; set; }
    }
}
