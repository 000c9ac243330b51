/*
 * Turns billing-plan operations into Polish text entries for the user-operations history. Each
 * public method builds a description and passes it with an operation code to AddNewRecord, which
 * maps the code to a history type and subtype and writes one record. The bulk methods read each
 * plan back through the repository they are given, so they run after the change is made.
 * CreateDescriptionBase supplies the shared part of each text.
 */
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.BusinessLayer.Extensions;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.Users.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Services
{
    public sealed class BillingPlanToUserOperationsHistoryDataService
    {
        private readonly IUserOperationsHistoryService userOperationsHistoryService;
        private readonly ILoginService loginService;
        private readonly IDateProvider dateProvider;
        private readonly IDocumentRepository documentRepository;

        public BillingPlanToUserOperationsHistoryDataService(IUserOperationsHistoryService userOperationsHistoryService, ILoginService loginService, IDateProvider dateProvider, IDocumentRepository documentRepository)
        {
            this.userOperationsHistoryService = userOperationsHistoryService;
            this.loginService = loginService;
            this.dateProvider = dateProvider;
            this.documentRepository = documentRepository;
        }

        /// <summary>
        /// First() throws if the plan has no installment periods, so periods must be set before
        /// this call, as CreateBillingPlanCommandHandler does; the two parallel and on-demand flags
        /// are appended only when the matching account lists are non-empty.
        /// </summary>
        public void LogCreatingPlan(BillingPlan billingPlan)
        {
            string description = "";
            description += this.CreateDescriptionBase(billingPlan);
            description += $", [Raty od]: \"{billingPlan.BillingPlanInstallmentPeriods.First().MonthAndYear.ToString("yyyy-MM")}\"";
            description += $", [Liczba rat]: \"{billingPlan.BillingPlanInstallmentPeriods.Count().ToString()}\"";

            // Sprawdź czy rozszerzony plan ma księgowania równoległe
            if (billingPlan.BillingPlanInstallmentAdditionalAutomaticAccounts.Count() > 0)
            {
                description += ", [Księgowania równoległe]: \"Tak\"";
            }

            // Sprawdź czy rozszerzony plan ma księgowania na żądanie
            if (billingPlan.BillingPlanInstallmentAdditionalOnDemenadAccounts.Count() > 0)
            {
                description += ", [Księgowania na żądanie]: \"Tak\"";
            }

            this.AddNewRecord("CREATE", (billingPlan.BillingPlanId), description);
        }

        public void LogUpdatingPlan(BillingPlan billingPlan)
        {
            string description = $"Zaktulizowano plan: ";
            description += this.CreateDescriptionBase(billingPlan);

            this.AddNewRecord("UPDATE", billingPlan.BillingPlanId, description);
        }

        public void LogConfimingPlan(IEnumerable<BillingPlanId> billingPlanIds, IBillingPlanRepository billingPlanRepository)
        {
            // Each plan is read again through the passed repository, so the entry shows the plan
            // as stored at call time; an empty id list writes no records.
            foreach (BillingPlanId billingPlanId in billingPlanIds)
            {
                BillingPlan billingPlan = billingPlanRepository.Read(billingPlanId);

                string description = $"Zatwierdzono plan: ";
                description += this.CreateDescriptionBase(billingPlan);

                this.AddNewRecord("CONFIRM", billingPlanId, description);
            }
        }

        public void LogUnlockingPlan(IEnumerable<BillingPlanId> billingPlanIds, IBillingPlanRepository billingPlanRepository)
        {
            foreach (BillingPlanId billingPlanId in billingPlanIds)
            {
                BillingPlan billingPlan = billingPlanRepository.Read(billingPlanId);

                string description = $"Odblokowano plan: ";
                description += this.CreateDescriptionBase(billingPlan);

                this.AddNewRecord("UNLOCK", billingPlanId, description);
            }
        }

        public void LogBillingPlan(IEnumerable<BillingPlanId> billingPlanIds, IBillingPlanRepository billingPlanRepository, DateTime installmentPeriod)
        {
            foreach (BillingPlanId billingPlanId in billingPlanIds)
            {
                BillingPlan billingPlan = billingPlanRepository.Read(billingPlanId);

                string description = $"Rozliczono plan: ";
                // The text starts with the billed month and the plan's creation document side,
                // then the installment amount, then the shared base text.
                description += $"[Rata za]: \"{installmentPeriod.ToString("yyyy-MM")} (" + billingPlan.BillingPlanCreationDocumentSide + ")\", ";
                // The installment is the plan's period whose MonthAndYear equals
                // installmentPeriod; its amount is the sum of its item values, so items of 100 and
                // 50 give 150, formatted as currency in the current culture.
                BillingPlanInstallmentPeriod billingPlanInstallmentPeriod = billingPlan.BillingPlanInstallmentPeriods.Where(x => x.MonthAndYear.Equals(installmentPeriod)).FirstOrDefault();
                description += $"[Kwota raty]: \"{string.Format("{0:C}", billingPlanInstallmentPeriod.BillingPlanInstallmentPeriodItems.Sum(x => x.Value))}\",";
                description += this.CreateDescriptionBase(billingPlan);

                this.AddNewRecord("BILL", billingPlanId, description);
            }
        }

        public void LogDeletingPlan(IEnumerable<BillingPlanId> billingPlanIds, IBillingPlanRepository billingPlanRepository)
        {
            foreach (BillingPlanId billingPlanId in billingPlanIds)
            {
                BillingPlan billingPlan = billingPlanRepository.Read(billingPlanId);
                // The DELETE text has no leading verb, only the shared base text; the plan is read
                // through the repository, so it has to be readable when this runs.
                string description = "";
                description += this.CreateDescriptionBase(billingPlan);

                this.AddNewRecord("DELETE", billingPlanId, description);
            }
        }

        public void LogDimensioningPlan(IEnumerable<BillingPlanId> billingPlanIds, IBillingPlanRepository billingPlanRepository)
        {
            foreach (BillingPlanId billingPlanId in billingPlanIds)
            {
                BillingPlan billingPlan = billingPlanRepository.Read(billingPlanId);

                string description = $"Zwymiarowano plan: ";
                description += this.CreateDescriptionBase(billingPlan);

                this.AddNewRecord("DIMENSION", billingPlanId, description);
            }
        }

        private void AddNewRecord(string operationCode, BillingPlanId billingPlanId, string description)
        {
            string operationType = "";
            string operationSubType = "";
            // CREATE and DELETE set only a type; BILL and DIMENSION add a subtype under
            // Modyfikacja; UNLOCK, UPDATE and CONFIRM share Modyfikacja with no subtype; an
            // unknown code leaves both empty.
            switch (operationCode)
            {
                case "CREATE":
                    operationType = "Utworzenie";
                    break;

                case "BILL":
                    operationSubType = "Rozliczenie raty";
                    operationType = "Modyfikacja";
                    break;

                case "DIMENSION":
                    operationSubType = "Wymiarowanie";
                    operationType = "Modyfikacja";
                    break;

                case "UNLOCK":
                case "UPDATE":
                case "CONFIRM":
                    operationType = "Modyfikacja";
                    break;

                case "DELETE":
                    operationType = "Usunięcie";
                    break;

                default:
                    operationType = "";
                    break;
            }

            string operatorLogin = loginService.CurrentUser.Login.Substring(loginService.CurrentUser.Login.IndexOf("\\") + 1);
            // Every entry is recorded under module RMK with the current year; the other positional
            // arguments are fixed empty strings, zero and null.
            userOperationsHistoryService.AddNewRecord(operatorLogin, "RMK", operationType, "", "", "", "", operationSubType, description, "FKF", 0, dateProvider.GetCurrentYear(), "", null);
        }

        /// <summary>
        /// Builds the text shared by all entries: a header taken from the plan's source, then the
        /// plan amount and, when non-zero, the correction amount.
        /// </summary>
        private string CreateDescriptionBase(BillingPlan billingPlan)
        {
            string result = "";
            // A plan with a source document reads that document by year id and id to show its
            // register number, own number and date; a plan with an empty creation document takes
            // the description and date from its snapshot instead.
            if (!billingPlan.BillingPlanId.IsBillingPlanWithEmptyCreationDocument)
            {
                DocumentDTO billingPlanSaleDocument = this.documentRepository.ReadDocumentByIdAndYearId(billingPlan.BillingPlanId.ParentDocumentYearId, billingPlan.BillingPlanId.ParentDocumentId);
                result += $"[Numer ewid.]: \"{billingPlanSaleDocument.Shortcut} {billingPlanSaleDocument.Number.ToString()}\", [Numer własny]: \"{billingPlanSaleDocument.Name}\", [Data dok.]: \"{billingPlanSaleDocument.DocumentDate.GetDateAsString()}\", ";
            }
            else
            {
                BillingPlan.SimpleBillingPlanSnapshot billingPlanSnapshot = billingPlan.GetSimpleSnapshot();
                // The date is read through MonthAndYear.Value, so the snapshot's creation document
                // must have that date set.
                result += $"[Zapis BO]: \"{billingPlanSnapshot.BillingPlanCreationDocument.Description}\", [Data]: \"{billingPlanSnapshot.BillingPlanCreationDocument.MonthAndYear.Value.ToString("yyyy-MM-dd")}\", ";
            }

            result += $"[Kwota]: \"{string.Format("{0:C}", billingPlan.BillingPlanCost.Amount)}\"";

            // A zero correction adds nothing, so a plan without correction ends its description at
            // the amount.
            if (billingPlan.BillingPlanCorrectionCost != 0)
            {
                result += $", [Kwota korekty]: \"{string.Format("{0:C}", billingPlan.BillingPlanCorrectionCost)}\"";
            }

            return result;
        }
    }
}
