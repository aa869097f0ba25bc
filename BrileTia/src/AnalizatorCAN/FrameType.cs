/*
 * Four frame categories: request, response, event and error.
 */
namespace AnalizatorCAN
{
    public enum FrameType
    {
        Request,
        Response,
        Event,
        Error
    }
}
