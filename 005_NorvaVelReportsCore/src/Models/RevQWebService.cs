using System.Data;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace NorvaVel.Reports.Core.Models.RevQ;

/// <summary>
/// Calls one method of a SOAP web service: PreInvoke starts a call, AddParameter adds its
/// arguments, Invoke posts the envelope, and PosInvoke clears the call's state. The method's result
/// element is read into ResultString (its inner XML) and, where it holds a data set, ResultDataSet;
/// a SOAP fault's text is kept in ResultMessage.
/// </summary>
public class WebService
{
    private const string ServiceNamespace = "http://tempuri.org/";
    private static readonly HttpClient Client = new HttpClient();
    private readonly string url;
    private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

    public WebService(string url)
    {
        this.url = url;
    }

    public string ResultString { get; private set; } = "";
    public DataSet ResultDataSet { get; private set; }
    public string ResultMessage { get; private set; } = "";
    public string PostString { get; private set; } = "";

    public void PreInvoke()
    {
        parameters.Clear();
        ResultString = "";
        ResultDataSet = null;
        ResultMessage = "";
    }

    public void AddParameter(string name, string value)
    {
        parameters.Add(new KeyValuePair<string, string>(name, value));
    }

    public void Invoke(string methodName)
    {
        var body = new StringBuilder();
        foreach (var parameter in parameters)
            body.Append($"<{parameter.Key}>{SecurityElement.Escape(parameter.Value ?? "")}</{parameter.Key}>");
        PostString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
            + $"<{methodName} xmlns=\"{ServiceNamespace}\">{body}</{methodName}>"
            + "</soap:Body></soap:Envelope>";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("SOAPAction", "\"" + ServiceNamespace + methodName + "\"");
        request.Content = new StringContent(PostString, Encoding.UTF8, "text/xml");
        using var response = Client.Send(request);
        var document = XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());

        var fault = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring");
        if (fault != null)
        {
            ResultMessage = fault.Value;
            return;
        }
        var result = document.Descendants().FirstOrDefault(e => e.Name.LocalName == methodName + "Result");
        if (result == null)
            return;
        ResultString = string.Concat(result.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
        if (!result.HasElements && !string.IsNullOrEmpty(result.Value))
            ResultString = result.Value;
        if (result.Descendants().Any(e => e.Name.LocalName == "schema"))
        {
            var dataSet = new DataSet();
            using var reader = result.CreateReader();
            reader.MoveToContent();
            reader.Read();
            dataSet.ReadXml(reader, XmlReadMode.ReadSchema);
            ResultDataSet = dataSet;
        }
    }

    public void PosInvoke()
    {
        parameters.Clear();
    }
}
