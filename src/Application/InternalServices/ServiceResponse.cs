/*
 * Outcome of a command, either success with Message or failure with Error; HandleResponse maps
 * these to 200 or 400.
 */
namespace Application.InternalServices
{
    public class ServiceResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
    }
}
