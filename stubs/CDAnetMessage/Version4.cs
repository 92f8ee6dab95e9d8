// Stand-in for the CDAnet message library's version 04 messages (namespace
// CDAnetMessage.Version4): their layouts and the response classes the ICD uses.
using static CDAnetMessage.Layout;

namespace CDAnetMessage.Version4
{
    internal static class Layouts
    {
        internal static void Load()
        {
            Part[] header = { F("A01", 12), Digits("A02", 6), Digits("A03", 2), Digits("A04", 2), Digits("A05", 6), F("A06", 3), Digits("A10", 1) };
            Part[] response = { F("A01", 12), Digits("A02", 6), Digits("A03", 2), Digits("A04", 2), Digits("A05", 6), Digits("A07", 5), F("A11", 1), F("B01", 9), F("B02", 4) };
            Part[] providers = { F("B01", 9), F("B02", 4), F("B03", 9), F("B04", 4) };
            Part[] patient = { F("C01", 12), F("C11", 10), F("C02", 12), N("C17", 2), N("C03", 1), F("C04", 1), Date("C05"), F("C06", 25), F("C07", 15), F("C08", 1), N("C09", 1) };
            Part[] subscriberName = { Date("D01"), F("D02", 25), F("D03", 15), F("D04", 1) };
            Part[] secondary = { F("E18", 1), N("E20", 1), new Group("E20", N("E01", 6), F("E02", 12), F("E05", 10), F("E03", 12), N("E17", 2), N("E06", 1), Date("E04"),
                F("E08", 25), F("E09", 15), F("E10", 1), F("E11", 30), F("E12", 30), F("E13", 20), F("E14", 2), F("E15", 9), F("E16", 1), N("E07", 2)) };
            Part[] beforeProcedures = { F("F15", 1), Date("F04"), F("F18", 1), Date("F19"), F("F05", 1), N("F20", 1), N("F21", 1), new Group("F22", N("F23", 2), Date("F24")) };
            object[] claim = { header, Digits("A07", 5), F("A08", 1), Digits("A09", 5), providers, F("B05", 10), Digits("B06", 2), patient, F("C10", 25), F("C12", 1), N("C18", 1),
                subscriberName, F("D05", 30), F("D06", 30), F("D07", 20), F("D08", 2), F("D09", 9), F("D10", 1), N("D11", 2), secondary,
                N("F06", 1), N("F22", 2), N("F01", 1), Date("F02"), F("F03", 14), beforeProcedures,
                new Group("F06", N("F07", 1), F("F08", 5), Date("F09"), N("F10", 2), F("F11", 5), D("F12", 6), F("F34", 5), D("F13", 6), F("F35", 5), D("F36", 6), F("F16", 5), N("F17", 2)) };
            Part[] outcome = { F("G01", 14), F("G05", 1), N("G06", 2), F("G07", 75) };
            var errors = new Group("G06", N("G08", 3));
            var lineErrors = new Group("G06", N("F07", 1), N("G08", 3));
            var displayMessages = new Group("G31", F("G32", 75));

            Add("04", "01", () => new CDAnetMessage(), claim);
            Add("04", "07", () => new CDAnetMessage(), claim, N("G39", 4), new Embedded("G40", "G39"));
            Add("04", "03", () => new CDAnetMessage(), header, Digits("A07", 5), F("A08", 1), Digits("A09", 5), providers, F("B05", 10), Digits("B06", 2), patient, F("C10", 25), F("C12", 1), N("C18", 1),
                subscriberName, F("D05", 30), F("D06", 30), F("D07", 20), F("D08", 2), F("D09", 9), F("D10", 1), N("D11", 2), secondary,
                N("F06", 1), N("F22", 2), beforeProcedures,
                new Group("F06", N("F07", 1), F("F08", 5), N("F10", 2), F("F11", 5), D("F12", 6), F("F34", 5), D("F13", 6), F("F35", 5), D("F36", 6), F("F16", 5), N("F17", 2)));
            Add("04", "08", () => new CDAnetMessage(), header, Digits("A07", 5), Digits("A09", 5), providers, patient, F("C12", 1), subscriberName, N("D11", 2), secondary);
            Add("04", "02 04 05 06", () => new CDAnetMessage(), header, Digits("A07", 5), Digits("A09", 5), F("B01", 9), F("B02", 4), new Rest());
            // An attachment's message length has seven digits.
            Add("04", "09", () => new CDAnetMessage(), header, Digits("A07", 7), Digits("A09", 5), F("B01", 9), F("B02", 4), new Rest());
            Add("04", "11", () => new ClaimAck(), response, outcome, D("G04", 7), F("G27", 1), N("G31", 2), N("G39", 4), N("G42", 2), lineErrors, displayMessages, new Embedded("G40", "G39"));
            // B08: the six characters that follow the provider's office number.
            Add("04", "12", () => new ReversalResponse(), response, F("B08", 6), outcome, D("G04", 7), N("G31", 2), errors, displayMessages);
            Add("04", "13", () => new PredeterminationAck(), response, outcome, D("G04", 7), F("G27", 1), N("G31", 2), N("G39", 4), N("G42", 2), N("G46", 1), N("G47", 1),
                lineErrors, displayMessages, new Embedded("G40", "G39"));
            Add("04", "14", () => new OutstandingTransactionsAck(), response, F("B03", 9), F("G05", 1), N("G06", 2), F("G07", 75), errors);
            Add("04", "18", () => new EligibilityResponse(), response, outcome, N("G31", 2), N("G42", 2), errors, displayMessages);
            Add("04", "19", () => new AttachmentResponse(), response, outcome, N("G31", 2), errors, displayMessages);
            Add("04", "15 16 21 23 24", () => new CDAnetMessage(), response, new Rest());
        }
    }

    public class ClaimAck : CDAnetMessage
    {
        public void AddError(int lineNumber, int errorCode) => AddToGroup("G06", lineNumber, errorCode);

        public void AddDisplayMessage(string message) => AddToGroup("G31", message);
    }

    public class ReversalResponse : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);

        public void AddDisplayMessage(string message) => AddToGroup("G31", message);
    }

    public class PredeterminationAck : CDAnetMessage
    {
        public void AddError(int lineNumber, int errorCode) => AddToGroup("G06", lineNumber, errorCode);

        public void AddDisplayMessage(string message) => AddToGroup("G31", message);
    }

    public class OutstandingTransactionsAck : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);
    }

    public class EligibilityResponse : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);

        public void AddDisplayMessage(string message) => AddToGroup("G31", message);
    }

    public class AttachmentResponse : CDAnetMessage
    {
        public void AddError(int errorCode) => AddToGroup("G06", errorCode);

        public void AddDisplayMessage(string message) => AddToGroup("G31", message);
    }
}
