using System.Security.Cryptography;
using System.Text;

namespace Cyvevio.DirScan.Services.State;

/// <summary>
/// 디스크에 두는 비밀 값(에이전트 키, SQL 비밀번호, 세션)을 보호한다. Windows에서는 DPAPI(CurrentUser),
/// DPAPI가 없는 다른 OS에서는 UTF-8 텍스트의 base64로만 저장한다.
/// </summary>
public static class SecretProtector
{
    public static string Protect(string plain)
    {
        var bytes = Encoding.UTF8.GetBytes(plain);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>읽을 수 없으면(형식 오류, 다른 사용자의 키) null.</summary>
    public static string? Unprotect(string protectedText)
    {
        try
        {
            var bytes = Convert.FromBase64String(protectedText);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
