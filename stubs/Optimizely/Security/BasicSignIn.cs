// Stand-in for the CMS sign-in (ASP.NET Identity in CMS 12): users, passwords and roles from configuration ("Users"), checked over HTTP Basic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Security
{
    public class SignInUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
    }

    public class BasicSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Basic";
        private readonly IConfiguration _configuration;

        public BasicSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
            : base(options, logger, encoder) { _configuration = configuration; }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = Request.Headers.Authorization;
            if (header == null || !header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase)) return Task.FromResult(AuthenticateResult.NoResult());
            string[] credentials;
            try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(SchemeName.Length + 1).Trim())).Split(':', 2); }
            catch (FormatException) { return Task.FromResult(AuthenticateResult.Fail("Malformed credentials")); }

            // Users and passwords are read from configuration and compared as plain text, unlike
            // ASP.NET Identity, which checks stored password hashes.
            var user = (_configuration.GetSection("Users").Get<List<SignInUser>>() ?? new List<SignInUser>())
                .FirstOrDefault(u => credentials.Length == 2 && string.Equals(u.UserName, credentials[0], StringComparison.OrdinalIgnoreCase) && u.Password == credentials[1]);
            if (user == null) return Task.FromResult(AuthenticateResult.Fail("Unknown user or wrong password"));

            var claims = new[] { new Claim(ClaimTypes.Name, user.UserName) }.Concat(user.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }

        /// <summary>
        /// Answers with a Basic WWW-Authenticate header, where the Identity-based CMS sign-in
        /// redirects to a login page.
        /// </summary>
        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.Headers.WWWAuthenticate = $"{SchemeName} realm=\"CMS\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
