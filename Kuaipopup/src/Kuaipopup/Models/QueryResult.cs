/*
 * Order lookup outcome. Fail leaves Ok and Found false and can flag an expired session.
 */
namespace Kuaipopup.Models;

public class QueryResult
{
    public bool Ok;
    public bool Found;
    public string Error = "";
    public bool SessionExpired;
    public OrderInfo? Order;
    public string UsedField = "";

    public static QueryResult Fail(string err, bool session = false) =>
        new() { Error = err, SessionExpired = session };
}
