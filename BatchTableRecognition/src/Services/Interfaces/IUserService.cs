/*
 * Exposes the current user, token and expiry with change notification, so bindings can react when
 * SetLoginState or Logout changes them.
 */
using System;
using System.ComponentModel;
using BatchTableRecognition.Models.User;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 用户服务接口 - 管理当前登录用户状态
/// </summary>
public interface IUserService : INotifyPropertyChanged
{
    UserInfo? CurrentUser { get; }
    string? Token { get; }
    DateTime ExpireTime { get; }
    bool IsLoggedIn { get; }

    /// <summary>
    /// 设置登录状态
    /// </summary>
    void SetLoginState(UserInfo user, string token, DateTime expireTime);

    /// <summary>
    /// 登出
    /// </summary>
    void Logout();
}
