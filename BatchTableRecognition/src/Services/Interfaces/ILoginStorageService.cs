/*
 * Three calls store, read back and remove a single cached login. Load may return null.
 */
using BatchTableRecognition.Models.User;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 本地登录令牌加密存储服务接口
/// </summary>
public interface ILoginStorageService
{
    void Save(LoginCache cache);
    LoginCache? Load();
    void Clear();
}
