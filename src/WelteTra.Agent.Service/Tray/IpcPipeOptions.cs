using System.IO.Pipes;

namespace WelteTra.Agent.Service.Tray;

/// <summary>How the server makes its pipe and checks a client; both null means a plain pipe and any client.</summary>
public sealed class IpcPipeOptions
{
    public IpcPipeOptions(Func<string, NamedPipeServerStream>? pipeFactory = null, Func<NamedPipeServerStream, bool>? clientValidator = null)
    {
        PipeFactory = pipeFactory;
        ClientValidator = clientValidator;
    }

    public Func<string, NamedPipeServerStream>? PipeFactory { get; }

    public Func<NamedPipeServerStream, bool>? ClientValidator { get; }
}
