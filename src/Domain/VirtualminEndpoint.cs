/*
 * Holds the API base address, the acting credentials and the server record. The PrintMembers
 * override makes the record's ToString show the password as *** and leave out the server.
 */
using System;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>Where the Virtualmin API is, who acts, and on which server record.</summary>
internal sealed record VirtualminEndpoint(
    Uri BaseAddress,
    string UserName,
    string Password,
    PanelServerConnection Server)
{
    public string ControlPanelUrl => BaseAddress.ToString();

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("BaseAddress = ").Append(BaseAddress);
        builder.Append(", UserName = ").Append(UserName);
        builder.Append(", Password = ").Append("***");
        return true;
    }
}
