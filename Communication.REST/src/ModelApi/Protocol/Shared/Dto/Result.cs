using Communication.Common.Data.Text;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Protocol.Shared.Dto;

/// <summary>
/// Used by API requests to store the response state of the own request.
/// </summary>
internal class Result
{
    /// <summary>Result of the operation; if ERROR, <see cref="ResultType"/> indicates level and <see cref="ErrorCode"/> the code.</summary>
    public ResultCode ResultCode { get; }

    /// <summary>
    /// Only set if <see cref="ResultCode"/> == ERROR; indicates how severe it is.
    /// Also <see cref="ErrorCode"/> along with this property has to be set. If <see cref="ResultCode"/> is <see cref="ModelApi.Protocol.Shared.Dto.ResultCode.REQUEST_FAILED"/>,
    /// the <see cref="ErrorCode"/> is 20 and this is <see cref="ModelApi.Protocol.Shared.Dto.ResultType.ERROR"/>.
    /// </summary>
    public ResultType ResultType { get; set; }

    /// <summary>
    /// Only set if <see cref="ResultCode"/> == ERROR; code of the error see <seealso cref="ResultType"/>.
    /// If <see cref="ResultCode"/> is <see cref="ModelApi.Protocol.Shared.Dto.ResultCode.REQUEST_FAILED"/>,
    /// the <see cref="ResultType"/> is <see cref="ModelApi.Protocol.Shared.Dto.ResultType.ERROR"/> and this is 20.
    /// </summary>
    public int ErrorCode { get; set; }

    /// <summary>Optional message when Response set to NOK; otherwise empty.</summary>
    public ITextId Message { get; set; }
        
    /// <summary>Optional message when Response set to NOK; otherwise empty.</summary>
    public string DebugMessage { get; set; }

    /// <summary>
    /// ResultType, ErrorCode, Message and DebugMessage stay at their defaults here: INFORMATION, 0
    /// and null.
    /// </summary>
    public Result(ResultCode resultCode)
    {
        ResultCode = resultCode;
    }

    public Result(ResultCode resultCode, ResultType resultType, int errorCode, ITextId message, string debugMessage)
    {
        ResultCode = resultCode;
        ResultType = resultType;
        ErrorCode = errorCode;
        Message = message;
        DebugMessage = debugMessage;
    }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// Message may be null, in which case the localized text is an empty string and the Message key
    /// is null in the output.
    /// </summary>
    public string ToString(IReadOnlyDictionary<TextId, string> languageFile)
    {
        var message = Message?.ResolveText(languageFile) ?? string.Empty;
        // An anonymous object replaces direct serialization so that output carries both the text
        // ID key and its resolved text.
        var obj = new
        {
            ResultCode, ResultType, ErrorCode,
            Message = Message?.Key, LocalizedMessage = message, DebugMessage
        };
        return JsonConvert.SerializeObject(obj);
    }
}
