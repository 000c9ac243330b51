using System.Threading.Tasks;
using Sage.PL.Common.Interfaces;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    /// <summary>
    /// Dispatches commands to their correct command handler
    /// </summary>
    public sealed class MessageDispatcher
    {
        private readonly IServiceFactory serviceFactory;

        public MessageDispatcher(IServiceFactory serviceFactory)
        {
            this.serviceFactory = serviceFactory;
        }

        /// <summary>
        /// Finds the correct service to handle the command and returns the result
        /// </summary>
        public Envelope Dispatch<TCommand>(TCommand command) where TCommand : IBusinessCommand
        {
            // The handler is looked up per command type on every call; a type with no registered
            // handler fails inside Resolve.
            var commandHandler = serviceFactory.Resolve<IBusinessCommandHandler<TCommand>>();
            return commandHandler.Handle(command);
        }

        /// <summary>
        /// Finds the correct service to handle the command and returns the result
        /// </summary>
        public Task DispatchAsync<TCommand>(TCommand command) where TCommand : IBusinessCommand
        {
            // The async path resolves a different handler interface, so a command needs its own
            // async registration.
            var commandHandler = serviceFactory.Resolve<ICommandHandlerAsync<TCommand>>();
            return commandHandler.Handle(command);
        }
    }
}
