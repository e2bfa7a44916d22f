/*
 * Declares a two-value enum distinguishing a server list from a required agreement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;

namespace Brinevan
{
    public enum AutoLoginResult
    {
        ServerList,
        AgreementRequired
    }
}
