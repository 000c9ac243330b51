/*
 * Wraps another command handler so that a BusinessException thrown during Handle becomes an error
 * Envelope carrying the exception's message; other exception types are not caught and still reach
 * the caller.
 */
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.RMK.ApplicationLayer.Utils;

namespace Sage.PL.RMK.ApplicationLayer.Commands.Decorators
{
    public sealed class BuisnessExceptionToMessageDecorator<TCommand> : IBusinessCommandHandler<TCommand> where TCommand : IBusinessCommand
    {
        private readonly IBusinessCommandHandler<TCommand> handler;

        public BuisnessExceptionToMessageDecorator(IBusinessCommandHandler<TCommand> handler)
        {
            this.handler = handler;
        }

        public Envelope Handle(TCommand command)
        {
            try
            {
                return handler.Handle(command);
            }
            catch (BusinessException e)
            {
                // Only the message text survives, so the exception type and stack trace are lost
                // at this point.
                return Envelope.Error(e.Message);
            }
        }
    }
}
