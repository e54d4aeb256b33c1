/*
 * Carries one device reply: an error code, where zero means success, a message, and the reply
 * text, which FileConnection leaves empty for device errors.
 */
namespace Brarovo.Front.Api.TelsaLin.Driver
{
    public class ResponseData
    {
        public int ErrorCode { get; }

        public string ErrorMessage { get; }

        public bool Success => ErrorCode == 0;

        public string Data { get; }

        public ResponseData(int errorCode, string errorMessage, string data)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            Data = data;
        }
    }
}
