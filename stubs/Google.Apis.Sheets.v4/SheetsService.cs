// Stand-in replacement of the Google.Apis.Sheets.v4 NuGet package, which is not served. It holds
// only the members MeasureApi calls (GoogleSheetsService.cs): values.get and spreadsheets.get of
// the Sheets API v4, sent over HTTP by the served Google.Apis 1.78.0 library. Because
// GoogleSheetsService never sets Initializer.BaseUri, the base URI can also come from the
// GOOGLE_SHEETS_BASE_URI environment variable (default https://sheets.googleapis.com/).
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Sheets.v4;

public class SheetsService : BaseClientService
{
    public SheetsService(Initializer initializer) : base(initializer)
    {
        Spreadsheets = new SpreadsheetsResource(this);
    }

    public override string Name => "sheets";

    public override string BaseUri =>
        BaseUriOverride ?? Environment.GetEnvironmentVariable("GOOGLE_SHEETS_BASE_URI") ?? "https://sheets.googleapis.com/";

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();

    public virtual SpreadsheetsResource Spreadsheets { get; }
}

public abstract class SheetsBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
{
    protected SheetsBaseServiceRequest(IClientService service) : base(service) { }

    [RequestParameter("fields", RequestParameterType.Query)]
    public virtual string? Fields { get; set; }

    protected override void InitParameters()
    {
        base.InitParameters();
        // Only the fields query parameter is registered here; the public base request also
        // registers the standard ones, such as key, alt, prettyPrint and quotaUser, none of which
        // can be set on these requests.
        RequestParameters.Add("fields", new Parameter { Name = "fields", IsRequired = false, ParameterType = "query" });
    }
}

/// <summary>
/// This resource offers only Get and Values.Get; the public one also has create and batch update,
/// the sheets and developer-metadata resources and the other values methods.
/// </summary>
public class SpreadsheetsResource
{
    private readonly IClientService _service;

    public SpreadsheetsResource(IClientService service)
    {
        _service = service;
        Values = new ValuesResource(service);
    }

    public virtual ValuesResource Values { get; }

    public virtual GetRequest Get(string spreadsheetId) => new(_service, spreadsheetId);

    public class GetRequest : SheetsBaseServiceRequest<Data.Spreadsheet>
    {
        public GetRequest(IClientService service, string spreadsheetId) : base(service)
        {
            SpreadsheetId = spreadsheetId;
            InitParameters();
        }

        [RequestParameter("spreadsheetId", RequestParameterType.Path)]
        public virtual string SpreadsheetId { get; private set; }

        [RequestParameter("ranges", RequestParameterType.Query)]
        public virtual Repeatable<string>? Ranges { get; set; }

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "v4/spreadsheets/{spreadsheetId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            RequestParameters.Add("spreadsheetId", new Parameter { Name = "spreadsheetId", IsRequired = true, ParameterType = "path" });
            // The public request also has an includeGridData parameter, which is absent here and
            // so can never be sent.
            RequestParameters.Add("ranges", new Parameter { Name = "ranges", IsRequired = false, ParameterType = "query" });
        }
    }

    public class ValuesResource
    {
        private readonly IClientService _service;

        public ValuesResource(IClientService service) => _service = service;

        public virtual GetRequest Get(string spreadsheetId, string range) => new(_service, spreadsheetId, range);

        public class GetRequest : SheetsBaseServiceRequest<Data.ValueRange>
        {
            public GetRequest(IClientService service, string spreadsheetId, string range) : base(service)
            {
                SpreadsheetId = spreadsheetId;
                Range = range;
                InitParameters();
            }

            [RequestParameter("spreadsheetId", RequestParameterType.Path)]
            public virtual string SpreadsheetId { get; private set; }

            [RequestParameter("range", RequestParameterType.Path)]
            public virtual string Range { get; private set; }

            [RequestParameter("valueRenderOption", RequestParameterType.Query)]
            public virtual ValueRenderOptionEnum? ValueRenderOption { get; set; }

            public enum ValueRenderOptionEnum
            {
                [StringValue("FORMATTED_VALUE")] FORMATTEDVALUE = 0,
                [StringValue("UNFORMATTED_VALUE")] UNFORMATTEDVALUE = 1,
                [StringValue("FORMULA")] FORMULA = 2,
            }

            [RequestParameter("dateTimeRenderOption", RequestParameterType.Query)]
            public virtual DateTimeRenderOptionEnum? DateTimeRenderOption { get; set; }

            public enum DateTimeRenderOptionEnum
            {
                [StringValue("SERIAL_NUMBER")] SERIALNUMBER = 0,
                [StringValue("FORMATTED_STRING")] FORMATTEDSTRING = 1,
            }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "v4/spreadsheets/{spreadsheetId}/values/{range}";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("spreadsheetId", new Parameter { Name = "spreadsheetId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("range", new Parameter { Name = "range", IsRequired = true, ParameterType = "path" });
                // The public request also has a majorDimension parameter, which is absent here and
                // so can never be sent.
                RequestParameters.Add("valueRenderOption", new Parameter { Name = "valueRenderOption", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("dateTimeRenderOption", new Parameter { Name = "dateTimeRenderOption", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}
