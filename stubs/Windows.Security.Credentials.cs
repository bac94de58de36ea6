// Stand-in for Windows on Linux: a password handed to the Wi-Fi adapter.
namespace Windows.Security.Credentials;

public sealed class PasswordCredential
{
    public string Password { get; set; } = "";
}
