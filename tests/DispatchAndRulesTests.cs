/*
 * The tests check the module's command path and several helpers. Commands run through
 * MessageDispatcher, which resolves handlers from the container, with a decorator that turns a
 * BusinessException into an error Envelope. Other tests cover Envelope's rules for validity and
 * the way ObservableElementsCollection forwards changes. Further tests check the history lines
 * written for plan operations, how the collection checks and the cost sum handle nulls, and layout
 * settings saved by one view model and read by another. The nested types supply an empty command,
 * a handler that runs a given function, and an element that raises PropertyChanged on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Commands.Decorators;
using Sage.PL.RMK.ApplicationLayer.Helpers;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Xunit;

namespace Sage.PL.RMK.Tests
{
    public class DispatchAndRulesTests
    {
        /// <summary>
        /// Carries no data. It exists only so a dispatch can be routed to a handler the test
        /// registers itself.
        /// </summary>
        private sealed class TestCommand : IBusinessCommand
        {
        }

        /// <summary>
        /// Wraps a function as a command handler, so a test can choose the returned envelope or
        /// throw from inside Handle.
        /// </summary>
        internal sealed class Handler<T> : IBusinessCommandHandler<T> where T : IBusinessCommand
        {
            private readonly Func<T, Envelope> handle;

            public Handler(Func<T, Envelope> handle) => this.handle = handle;

            public Envelope Handle(T command) => handle(command);
        }

        /// <summary>
        /// Raises PropertyChanged for Value only when Change is called, so the test controls
        /// exactly which element reports a change.
        /// </summary>
        private sealed class Item : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public void Change() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
        }

        [Fact]
        public void DispatchCommand_RunsRegisteredHandlerAndTurnsBusinessExceptionIntoError()
        {
            var host = TestHost.Create();
            var id = host.CreatePlan(11);
            var dispatcher = host.Resolve<MessageDispatcher>();

            // Confirming through the dispatcher runs the module's handler and marks the stored
            // plan confirmed.
            var confirmed = dispatcher.Dispatch(new ConfirmBillingPlansCommand(new[] { id }));
            Assert.True(confirmed.IsValid);
            Assert.True(host.Data.Plans[id].IsConfirmed);

            // This handler is registered after the dispatcher was resolved, yet the next dispatch
            // uses it. So the dispatcher looks up handlers when it dispatches, not when it is
            // built.
            host.Container.Register<IBusinessCommandHandler<TestCommand>>(c => new BuisnessExceptionToMessageDecorator<TestCommand>(
                new Handler<TestCommand>(_ => throw new BusinessException("Plan jest zablokowany."))));
            // The decorator catches the BusinessException and returns an invalid envelope carrying
            // the exception's message.
            var failed = dispatcher.Dispatch(new TestCommand());
            Assert.False(failed.IsValid);
            Assert.Equal("Plan jest zablokowany.", failed.ErrorMessage);
        }

        [Fact]
        public void Envelope_IsValidOnlyWithoutErrorMessage()
        {
            var id = Guid.NewGuid();
            Assert.True(Envelope.Ok().IsValid);
            Assert.Null(Envelope.Ok().ErrorMessage);
            Assert.True(Envelope.OkWithId(id).IsValid);
            Assert.Equal(id, Envelope.OkWithId(id).Id);
            var error = Envelope.Error("Błąd");
            Assert.False(error.IsValid);
            Assert.Equal("Błąd", error.ErrorMessage);
            // An empty message still counts as valid, so validity depends on the message, not on
            // Error having been called.
            Assert.True(Envelope.Error("").IsValid);
            // The generic Ok carries a result and, like the plain one, no message.
            var result = Envelope.Ok(42);
            Assert.Equal(42, result.Result);
            Assert.Null(result.ErrorMessage);
        }

        [Fact]
        public void Decorator_PassesHandlerEnvelopeAndOtherExceptions()
        {
            var ok = Envelope.Ok();
            // An envelope returned by the inner handler comes back as the same instance.
            Assert.Same(ok, new BuisnessExceptionToMessageDecorator<TestCommand>(new Handler<TestCommand>(_ => ok)).Handle(new TestCommand()));

            var other = new BuisnessExceptionToMessageDecorator<TestCommand>(new Handler<TestCommand>(_ => throw new InvalidOperationException("x")));
            // Exceptions other than BusinessException are not caught and reach the caller as they
            // were thrown.
            Assert.Throws<InvalidOperationException>(() => other.Handle(new TestCommand()));
        }

        [Fact]
        public void ObservableElementsCollection_ForwardsChangesOfCurrentElementsOnly()
        {
            Item first = new Item(), second = new Item(), added = new Item(), replacement = new Item();
            // Both constructors are covered, one taking a List and one taking a plain IEnumerable,
            // and each starts by listening to the elements it was given.
            var fromList = new ObservableElementsCollection<Item>(new List<Item> { first });
            var collection = new ObservableElementsCollection<Item>(new[] { second }.AsEnumerable());
            var changed = new List<Item>();
            fromList.ElementChanged += (sender, args) => changed.Add(args.Element);
            collection.ElementChanged += (sender, args) =>
            {
                // The sender is the collection, not the element, and the element's own
                // PropertyChanged args are passed on in ElementChangedArgs.
                Assert.Same(collection, sender);
                Assert.Equal("Value", args.ElementChangedArgs.PropertyName);
                changed.Add(args.Element);
            };

            // Trace of what gets recorded. first, second and added are each recorded as they
            // change. Once second is replaced by index, its change is ignored and replacement's
            // change is recorded. added stops reporting after Remove, and replacement stops after
            // Clear, which leaves first, second, added, replacement.
            first.Change();
            second.Change();
            collection.Add(added);
            added.Change();
            collection[0] = replacement;
            second.Change();
            replacement.Change();
            collection.Remove(added);
            added.Change();
            collection.Clear();
            replacement.Change();

            Assert.Equal(new[] { first, second, added, replacement }, changed);
        }

        [Fact]
        public void History_DescribesEachOperationWithTypeLoginAndYear()
        {
            var host = TestHost.Create();
            var withDocument = host.CreatePlan(11);
            // A creation document with zero document and record ids gives a plan without a source
            // document. Its history lines start with the BO entry fields instead of the document
            // fields.
            var opening = BillingPlanCreationDocument.New(0, 0, 0, new Money(500m, Currency.PLN), new DocumentSide(DocumentSideEnum.Have),
                new DocumentAccount("640"), new DateTime(2026, 2, 1), "Bilans otwarcia", true);
            var withoutDocument = host.CreatePlan(0, document: opening);
            var dispatcher = host.Resolve<MessageDispatcher>();
            // After the two creations come four operations in order: confirm the document plan,
            // unlock it, bill one period of it, and delete the other plan. That makes six history
            // entries.
            Assert.True(dispatcher.Dispatch(new ConfirmBillingPlansCommand(new[] { withDocument })).IsValid);
            Assert.True(dispatcher.Dispatch(new UnlockBillingPlansCommand(new[] { withDocument })).IsValid);
            Assert.True(dispatcher.Dispatch(new BillBillingPlanInstallmentPeriodCommand(new List<BillingPlanId> { withDocument },
                new DateTime(2026, 1, 1), "2026-01/RMK", host.Data.CurrentYear.DocumentTypes[0])).IsValid);
            Assert.True(dispatcher.Dispatch(new DeleteBillingPlansCommand(new[] { withoutDocument })).IsValid);

            // These are the opening fields of each plan's history lines, one for the plan built
            // from record 11 and one for the plan without a document.
            const string document = "[Numer ewid.]: \"FZ 1\", [Numer własny]: \"FZ 1/2026\", [Data dok.]: \"2026-01-15\", ";
            const string noDocument = "[Zapis BO]: \"Bilans otwarcia\", [Data]: \"2026-02-01\", ";
            var history = host.Data.History;
            Assert.Equal(new[] { "Utworzenie", "Utworzenie", "Modyfikacja", "Modyfikacja", "Modyfikacja", "Usunięcie" }, history.Select(x => x.OperationType));
            // Only the billing entry has a subtype. The others hold an empty string, which the
            // element-wise comparison tells apart from null.
            Assert.Equal(new[] { "", "", "", "", "Rozliczenie raty", "" }, history.Select(x => x.OperationSubType));
            // Every entry records the logged-in user's login and the calendar year of the current
            // financial year, not its id.
            Assert.All(history, x => Assert.Equal(("anna", 2026), (x.Login, x.Year)));
            Assert.StartsWith(document, history[0].Description);
            // Creation lines end with the first installment month and the number of installments,
            // 12 for both plans.
            Assert.EndsWith(", [Raty od]: \"2026-01\", [Liczba rat]: \"12\"", history[0].Description);
            Assert.StartsWith(noDocument, history[1].Description);
            Assert.EndsWith(", [Raty od]: \"2026-02\", [Liczba rat]: \"12\"", history[1].Description);
            Assert.StartsWith("Zatwierdzono plan: " + document, history[2].Description);
            Assert.StartsWith("Odblokowano plan: " + document, history[3].Description);
            // The billing line opens with the billed month and side, and it still contains the
            // document fields.
            Assert.StartsWith("Rozliczono plan: [Rata za]: \"2026-01 (Wn)\", ", history[4].Description);
            Assert.Contains(document, history[4].Description);
            Assert.StartsWith(noDocument, history[5].Description);
        }

        [Fact]
        public void CollectionChecks_HandleNullsAndMissingValues()
        {
            var withId = new BillingPlanRecord { DocumentId = 1, IsConfirmed = true };
            var account = new BillingPlanRecord { IsConfirmed = null };
            // A null collection fails both checks. An empty one passes the DocumentId check, since
            // no element lacks an id, while one record without DocumentId makes it fail.
            Assert.False(((ObservableCollection<BillingPlanRecord>)null).IfAllElementsHasDocumentId());
            Assert.True(new ObservableCollection<BillingPlanRecord>().IfAllElementsHasDocumentId());
            Assert.True(new ObservableCollection<BillingPlanRecord> { withId }.IfAllElementsHasDocumentId());
            Assert.False(new ObservableCollection<BillingPlanRecord> { withId, account }.IfAllElementsHasDocumentId());
            Assert.False(((ObservableCollection<BillingPlanRecord>)null).IfAllElementsAreType(typeof(BillingPlanRecord)));
            Assert.True(new ObservableCollection<BillingPlanRecord> { withId, account }.IfAllElementsAreType(typeof(BillingPlanRecord)));
            // Records fail the type check against object, so a base type does not satisfy it.
            Assert.False(new ObservableCollection<BillingPlanRecord> { withId }.IfAllElementsAreType(typeof(object)));

            // IsConfirmed null counts as neither confirmed nor unconfirmed. The mixed set holds
            // one true and one false, so it passes both checks.
            var unknown = new ObservableCollection<BillingPlanRecord> { account };
            Assert.False(unknown.IfAnyPlanConfirmed());
            Assert.False(unknown.IfAnyPlanUnconfirmed());
            var mixed = new ObservableCollection<BillingPlanRecord> { account, withId, new BillingPlanRecord { IsConfirmed = false } };
            Assert.True(mixed.IfAnyPlanConfirmed());
            Assert.True(mixed.IfAnyPlanUnconfirmed());

            withId.Cells["Ma 2026-01"] = new BillingPlanInstallmentCell { Cost = 100m };
            account.Cells["Ma 2026-01"] = new BillingPlanInstallmentCell { Cost = 50.5m };
            // SumCosts skips the null record and the record with no cell for the key: 100 + 50.5 =
            // 150.5. A null key or a null list of records gives 0.
            var records = new[] { withId, null, account, new BillingPlanRecord() };
            Assert.Equal(150.5m, BillingInstallmentCostCalculationHelper.SumCosts(records, "Ma 2026-01"));
            Assert.Equal(0m, BillingInstallmentCostCalculationHelper.SumCosts(records, null));
            Assert.Equal(0m, BillingInstallmentCostCalculationHelper.SumCosts(null, "Ma 2026-01"));
        }

        [Fact]
        public void LayoutSettings_SavedPerViewAndGridAndRestoredByAnotherViewModel()
        {
            var host = TestHost.Create();
            // The value saved by one view model is read back by another, so the setting is found
            // by view and grid names. Other names give an empty string, not null.
            host.Resolve<BillingCreationViewModel>().SaveDefaultLayoutSettings("układ", "Billing", "Months");
            Assert.Equal("układ", host.Resolve<PlanCorrectionViewModel>().RestoreLastUsedLayoutSettings("Billing", "Months"));
            Assert.Equal("", host.Resolve<PlanCorrectionViewModel>().RestoreLastUsedLayoutSettings("Billing", "Plans"));
            Assert.Equal("", host.Resolve<PlanCorrectionViewModel>().RestoreLastUsedLayoutSettings("Correction", "Months"));

            var view = host.Resolve<BillingCreationViewModel>();
            view.SaveDefaultLayoutSettings("a", "Billing", "Months");
            // After the store is cleared, saving the same value again writes nothing. So the view
            // model skips a value equal to the last one it saved, without reading the store.
            host.Data.LayoutSettings.Clear();
            view.SaveDefaultLayoutSettings("a", "Billing", "Months");
            Assert.Empty(host.Data.LayoutSettings);
            view.SaveDefaultLayoutSettings("b", "Billing", "Months");
            // A new value is written as a single setting under key RMK_Billing_Months for user 1.
            Assert.Equal(("RMK_Billing_Months", 1, "b"), host.Data.LayoutSettings.Select(x => (x.Setting.SettingKey, x.Setting.UserId, x.Setting.Value)).Single());

            // With no logged-in user, saving a layout stores nothing.
            var noUser = TestHost.Create(data => data.CurrentUser = null);
            noUser.Resolve<BillingCreationViewModel>().SaveDefaultLayoutSettings("układ", "Billing", "Months");
            Assert.Empty(noUser.Data.LayoutSettings);
        }
    }
}
