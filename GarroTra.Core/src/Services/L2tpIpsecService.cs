/*
 * Checks the L2TP/IPsec options, doing nothing when they are disabled and throwing
 * ArgumentException on the first problem.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

public static class L2tpIpsecService
{
    /// <summary>
    /// Server and credentials are required only for a plain client; a central setup takes them from
    /// the central router.
    /// </summary>
    public static void Validate(L2tpOptions options)
    {
        if (!options.Enabled) return;
        // Accepts ids such as L2TP0 or l2tp3, in any case; a null id fails as if it were empty.
        if (!Regex.IsMatch(options.InterfaceId ?? string.Empty, "^L2TP[0-9]+$", RegexOptions.IgnoreCase))
            throw new ArgumentException("Имя L2TP-интерфейса должно иметь вид L2TP0, L2TP1…");
        if (!options.ProvisionOnCentral && (string.IsNullOrWhiteSpace(options.Server) || string.IsNullOrWhiteSpace(options.Username)
                                            || string.IsNullOrEmpty(options.Password) || string.IsNullOrEmpty(options.Psk)))
            throw new ArgumentException("Для L2TP/IPsec укажите сервер, логин, пароль и общий ключ IPsec.");
        // The whitespace rule applies even when central provisioning supplies the values, and null
        // values pass it.
        if (new[] { options.Server, options.Username, options.Password, options.Psk }.Any(x => (x ?? string.Empty).Any(char.IsWhiteSpace)))
            throw new ArgumentException("Сервер, логин, пароль и ключ L2TP/IPsec не должны содержать пробелы.");
        // A value of 0 means no MTU is set and passes the check.
        if (options.Mtu != 0 && options.Mtu is < 128 or > 1500)
            throw new ArgumentException("MTU L2TP должен быть от 128 до 1500.");
    }
}
