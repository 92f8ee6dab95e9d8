// Stand-in for the CDAnet message library's version 02 messages (namespace
// CDAnetMessage.Version2): their layouts and the response classes the ICD uses.
using static CDAnetMessage.Layout;

namespace CDAnetMessage.Version2
{
    internal static class Layouts
    {
        internal static void Load()
        {
            Part[] request = { F("A01", 12), Digits("A02", 6), Digits("A03", 2), Digits("A04", 2), Digits("A05", 6), F("A06", 3), Digits("A07", 4) };
            Part[] response = { F("A01", 12), Digits("A02", 6), Digits("A03", 2), Digits("A04", 2), Digits("A05", 6), Digits("A07", 4), F("B01", 9), F("B02", 4) };
            Part[] patient = { F("C01", 8), F("C02", 11), N("C03", 1), F("C04", 1), Date("C05"), F("C06", 25), F("C07", 15), F("C08", 1), N("C09", 1) };
            Part[] subscriberName = { Date("D01"), F("D02", 25), F("D03", 15), F("D04", 1) };
            Part[] outcome = { F("G01", 14), F("G05", 1), N("G06", 2), F("G07", 75) };
            var errors = new Group("G06", N("G08", 3));
            var lineErrors = new Group("G06", N("F07", 1), N("G08", 3));

            Add("02", "00", () => new CDAnetMessage(), request, F("B01", 9), F("B02", 4), patient, subscriberName);
            Add("02", "01 03", () => new CDAnetMessage(), request, F("A08", 1), F("B01", 9), F("B02", 4), patient, F("C10", 25), subscriberName,
                F("D05", 30), F("D06", 30), F("D07", 20), F("D08", 2), F("D09", 6), F("D10", 1),
                N("E01", 6), F("E02", 8), F("E03", 11), Date("E04"),
                N("F01", 1), ShortDate("F02"), F("F03", 14), ShortDate("F04"), F("F05", 1), N("F06", 1),
                new Group("F06", N("F07", 1), F("F08", 5), ShortDate("F09"), N("F10", 2), F("F11", 5), D("F12", 6), D("F13", 6), N("F14", 4)));
            Add("02", "02", () => new CDAnetMessage(), request, F("B01", 9), F("B02", 4), new Rest());
            // The request for outstanding transactions names no carrier.
            Add("02", "04", () => new RequestForOutstandingTransactions(), F("A01", 12), Digits("A02", 6), Digits("A03", 2), Digits("A04", 2), F("A06", 3), Digits("A07", 4), F("B01", 9), F("B02", 4));
            Add("02", "10", () => new EligibilityResponse(), response, outcome, F("G02", 1), errors);
            Add("02", "11", () => new ClaimAck(), response, outcome, F("G02", 1), D("G04", 7), F("G27", 1), lineErrors);
            Add("02", "12", () => new ReversalResponse(), response, outcome, D("G04", 7), errors);
            Add("02", "13", () => new PredeterminationAck(), response, outcome, F("G02", 1), D("G04", 7), lineErrors);
            Add("02", "14", () => new OutstandingTransactionsAck(), response, outcome, errors);
            Add("02", "21 23", () => new CDAnetMessage(), response, new Rest());
        }
    }

    public class RequestForOutstandingTransactions : CDAnetMessage
    {
    }

    public class EligibilityResponse : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);
    }

    public class ClaimAck : CDAnetMessage
    {
        public void AddError(int lineNumber, int errorCode) => AddToGroup("G06", lineNumber, errorCode);
    }

    public class ReversalResponse : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);
    }

    public class PredeterminationAck : CDAnetMessage
    {
        public void AddError(int lineNumber, int errorCode) => AddToGroup("G06", lineNumber, errorCode);
    }

    public class OutstandingTransactionsAck : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);
    }
}
