// Stand-in for the bulk-SMS HTTP gateway: answers GET http://127.0.0.1:8080/httpapi/v1/sendsms,
// prints the numbers, sender and message of each request and replies with the numbers it sent the message to.
using System.Net;
using System.Text;

public static class SmsGatewayStub
{
    public static void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8080/httpapi/v1/sendsms/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                var query = context.Request.QueryString;
                Console.WriteLine($"SMS to {query["numbers"]} from {query["sender"]}: {query["message"]}");
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes($"SMS sent to {query["numbers"]}: {query["message"]}"));
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }
}
