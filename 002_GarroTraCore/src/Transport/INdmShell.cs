using Renci.SshNet;
using System.Net.Sockets;

namespace GarroTra.Core.Transport;

/// <summary>
/// Runs one NDM command at a time and returns its output as text.
/// </summary>
public interface INdmShell : IDisposable
{
    bool Connected { get; }
    void Connect();
    string Run(string command);
}
