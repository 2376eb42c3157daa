using System.ComponentModel;
using System.Threading.Tasks;
using BatchTableRecognition.Models.User;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 鉴权服务接口
/// </summary>
public interface IAuthService : INotifyPropertyChanged
{
    /// <summary>
    /// 发送验证码
    /// </summary>
    Task<Network.SendCodeResult> SendCodeAsync(string email);

    /// <summary>
    /// 使用验证码登录
    /// </summary>
    Task<Network.ApiResult<LoginResponse>> LoginAsync(string email, string code);

    /// <summary>
    /// 自动登录
    /// </summary>
    Task<bool> TryAutoLoginAsync();

    /// <summary>
    /// 刷新令牌
    /// </summary>
    Task<bool> RefreshTokenAsync();
}
