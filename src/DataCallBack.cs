/*
 * Declares the delegate signatures that carry recognition results, device errors and connection
 * errors as text.
 */
namespace TalvoTec
{
    //语音识别数据结果回调
    public delegate void DataCallBack(RecognitionResult rResult, string error);

    //Device信息回调
    public delegate void DeviceErrorInfoHandle(string error);

    //语音识别数据结果回调
    delegate void Result(RecognitionResult rResult, string error);

    delegate void ConnectErrorHandler(string error);
}
