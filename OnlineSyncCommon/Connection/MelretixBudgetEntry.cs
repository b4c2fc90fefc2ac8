/*
 * Describes one budget figure on the MELRETIX side and decides whether two figures refer to the
 * same slot.
 */
namespace OnlineSyncCommon.Connection
{
    public class MelretixBudgetEntry
    {
        public string Nominal { get; set; }
        public string Ledger { get; set; }
        public string Account { get; set; }
        public string Year { get; set; }
        public string Period { get; set; }
        public float Amount { get; set; }

        public bool IsSameAs(MelretixBudgetEntry e, bool includeCostCentre = true)
        {
            if (e == null)
                return false;

            // Amount is never compared, and string == is ordinal and case-sensitive; with
            // includeCostCentre false, Account and Ledger are ignored as well.
            return Nominal==e.Nominal&&Year==e.Year&&Period==e.Period
                && (!includeCostCentre || (Account==e.Account&&Ledger==e.Ledger));
        }
    }
}
