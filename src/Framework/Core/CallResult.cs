using System.ComponentModel;

namespace BRIVELIN.Core.Domain
{
    /// <summary>
    /// 调用结果
    /// </summary>
    public class CallResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public EnumStateCode Code { get; set; }

        public static CallResult Ok()
        {
            // Message stays null on this path.
            return new CallResult { Success = true, Code = EnumStateCode.OK };
        }

        public static CallResult<T> Ok<T>(T data, string message = null, EnumStateCode code = EnumStateCode.OK)
        {
            // Success is set apart from Code, so a caller may pass a non-OK code and still get
            // Success true.
            return new CallResult<T> { Success = true, Data = data, Message = message, Code = code };
        }

        public static CallResult Fail(string message, EnumStateCode code = EnumStateCode.FAIL)
        {
            return new CallResult { Success = false, Message = message, Code = code };
        }

        public static CallResult<T> Fail<T>(string message, EnumStateCode code = EnumStateCode.FAIL)
        {
            // Data is left at default(T), e.g. null or 0.
            return new CallResult<T> { Success = false, Message = message, Code = code };
        }
    }

    /// <summary>
    /// 带数据的调用结果
    /// </summary>
    public class CallResult<T> : CallResult
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// 状态码
    /// </summary>
    public enum EnumStateCode
    {
        [Description("成功")]
        OK = 200,

        [Description("失败")]
        FAIL = 400,

        [Description("服务器内部错误")]
        InternalServerError = 500,

        /// <summary>
        /// Codes 1000 and up are business codes. BRIVELINException(code) uses their Description
        /// text as the message.
        /// </summary>
        [Description("系统错误")]
        _系统错误 = 1000,

        [Description("会员余额不足")]
        会员余额不足 = 2001
    }
}
