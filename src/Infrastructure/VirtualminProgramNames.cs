using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Infrastructure
{
    /// <summary>
    /// The <c>program</c> form field - the name Virtualmin reads from a request, sent
    /// verbatim: lower-case, full word, hyphen-joined. A programme without a wire name
    /// is refused with an <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    internal static class VirtualminProgramNames
    {
        /// <summary>
        /// Each arm must match the panel's programme name exactly. An enum member added without an
        /// arm throws here, before any request is built, rather than sending an empty or guessed
        /// name.
        /// </summary>
        public static string NameOf(VirtualminProgram program) => program switch
        {
            VirtualminProgram.CreateDomain => "create-domain",
            VirtualminProgram.DisableDomain => "disable-domain",
            VirtualminProgram.EnableDomain => "enable-domain",
            VirtualminProgram.DeleteDomain => "delete-domain",
            VirtualminProgram.ModifyDomain => "modify-domain",
            VirtualminProgram.ListDomains => "list-domains",
            VirtualminProgram.ListPlans => "list-plans",
            VirtualminProgram.CreateLoginLink => "create-login-link",
            VirtualminProgram.Info => "info",
            VirtualminProgram.GenerateLetsEncryptCert => "generate-letsencrypt-cert",
            _ => throw new ArgumentOutOfRangeException(nameof(program), program, "The program has no wire name."),
        };
    }
}
