using System.Threading.Tasks;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    /// <summary>
    /// Marks a command that the dispatcher hands to its handler.
    /// </summary>
    public interface IBusinessCommand
    {
    }

    /// <summary>
    /// Synchronous handler that reports its outcome as an Envelope.
    /// </summary>
    public interface IBusinessCommandHandler<TCommand> where TCommand : IBusinessCommand
    {
        Envelope Handle(TCommand command);
    }

    /// <summary>
    /// Returns only a Task, with no Envelope.
    /// </summary>
    public interface ICommandHandlerAsync<TCommand> where TCommand : IBusinessCommand
    {
        Task Handle(TCommand command);
    }
}
