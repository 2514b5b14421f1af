// Stand-in for the sign-in service's client, AuthServer.Proxy, which is not rebuilt here:
// the token is the RIS_ACCESS_TOKEN setting, and renewing it reads that setting again.
using System;
using System.Threading.Tasks;

namespace AuthServer.Proxy
{
    public class AuthServerProxy
    {
        public static AuthServerProxy Instance { get; } = new AuthServerProxy();

        public Token Token { get; } = new Token { TokenType = "Bearer" };

        private AuthServerProxy()
        {
            RefreshAccessToken();
        }

        public Task RefreshAccessToken()
        {
            Token._AccessToken = Environment.GetEnvironmentVariable("RIS_ACCESS_TOKEN");
            return Task.CompletedTask;
        }
    }

    public class Token
    {
        public string TokenType { get; set; }
        public string _AccessToken { get; set; }
    }
}
