/*
 * Flat order record whose AmountLine builds the paid-amount text.
 */
namespace Kuaipopup.Models;

public class OrderInfo
{
    public string AmountLine
    {
        get
        {
            var display = PaymentDisplay?.Trim();
            if (!string.IsNullOrWhiteSpace(display))
            {
                // For display text of the form 'number=...', only the part before the first '=' is
                // shown, e.g. '12.5=10+2.5' gives '实付 ¥12.50'.
                if (display.Contains('=') && decimal.TryParse(display.Split('=')[0].Trim(), out var shown))
                    return "实付 ¥" + shown.ToString("0.00");
                // Display text without '=', or with a non-numeric left side, is returned
                // unchanged.
                return display;
            }
            // Payment is used only when PaymentDisplay is blank. A non-numeric Payment keeps its
            // raw text after the prefix, and an empty result means neither field is set.
            if (!string.IsNullOrWhiteSpace(Payment))
            {
                if (decimal.TryParse(Payment.Trim(), out var paid))
                    return "实付 ¥" + paid.ToString("0.00");
                return "实付 " + Payment;
            }
            return "";
        }
    }

    public string Tid = "";
    public string Sid = "";
    public string OutSid = "";
    public string ShopName = "";
    public string StatusText = "";
    public string Payment = "";
    public string PaymentDisplay = "";
    public string Created = "";
    public string PayTime = "";
    public string ConsignTime = "";
    public string ExpressName = "";
    public string ExpressCode = "";
    public string BuyerNick = "";
    public string ReceiverName = "";
    public string ReceiverMobile = "";
    public string BuyerMessage = "";
    public string SellerMemo = "";
}
