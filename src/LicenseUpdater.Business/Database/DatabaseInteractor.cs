/*
 * Reads and writes a site's SQL Server database for license updating: the current site version,
 * license rows in the Parameters table, the remaining agent license count and user type
 * assignments. Each public method opens its own connection through BuildConnection, builds SQL
 * with SqlKata via Compile, runs it with Dapper and disposes the connection when it returns. No
 * public method lets an exception escape: each catches it and returns a ServiceLayerResponse
 * carrying the message as an Error. License writes first read the latest version row, because its
 * build number decides whether a write also sets ModifiedBy.
 */
using Dapper;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using SqlKata;
using LicenseUpdater.Business.Database.Interfaces;
using ServiceLayer;

namespace LicenseUpdater.Business.Database;

public class DatabaseInteractor : IDatabaseInteractor
{
    /// <summary>
    /// Names read back by GetSiteInformation; SignedResponse, which UpdateLicense writes, is not
    /// among them.
    /// </summary>
    private static readonly string[] _parameters = new[] { "LicenseKey", "SiteID", "UpgradeToken" };

    /// <summary>
    /// The first site version that implements parameter auditing in its trigger
    /// </summary>
    private const long _firstBuildWithParameterAuditing = 35103266;

    /// <summary>
    /// Execute user updates with empty string as ModifiedBy.
    /// </summary>
    private const string _initiatingUserId = "";

    /// <summary>
    /// Value given to template users, and the type whose non-template users get moved to the agent
    /// type.
    /// </summary>
    private const int END_USER_TYPE_ID = 2;

    /// <summary>
    /// Construct the connection string with some removals and open the connection.
    /// The removals and opening are done because this seems to be much faster than opening a connection with Dapper.
    /// </summary>
    private static IDbConnection BuildConnection(string connectionString)
    {
        var connectionStringBuilder = new DbConnectionStringBuilder
        {
            ConnectionString = connectionString
        };

        // Remove returns false when the key is absent, so strings without it pass through
        // unchanged. The connection comes back already open and the caller owns it; every caller
        // here disposes it with using.
        connectionStringBuilder.Remove("Asynchronous Processing");
        var connection = new SqlConnection(connectionStringBuilder.ToString());
        connection.Open();

        return connection;
    }

    /// <summary>
    /// Every query in this class compiles through here, so SQL Server syntax and the non-legacy
    /// pagination setting apply to all of them; Sql holds the text and NamedBindings the values
    /// Dapper binds.
    /// </summary>
    protected static SqlResult Compile(Query query) => new SqlKata.Compilers.SqlServerCompiler { UseLegacyPagination = false }.Compile(query);

    public async Task<ServiceLayerResponse<SiteVersion>> GetSiteVersion(string connectionString)
    {
        try
        {
            using var connection = BuildConnection(connectionString);
            var siteVersion = await TryGetVersion(connection);

            return new(siteVersion);
        }
        catch (Exception ex)
        {
            return new ServiceLayerResponse<SiteVersion>().AddInfo(InformationType.Error, ex.Message);
        }
    }

    private Task<SiteVersion> TryGetVersion(IDbConnection connection)
    {
        // Takes the row with the highest VersionID as the current version, aliasing columns so
        // Dapper maps them by name onto SiteVersion. QuerySingleAsync throws when the table is
        // empty, which the public callers turn into an error response.
        var versionQuery = Compile(new Query("Versions")
            .Select("VersionName", "FromVersion AS DisplayName", "BuildNbr AS Build", "Variant AS FullVersion")
            .OrderByDesc("VersionID")
            .Limit(1)
        );

        return connection.QuerySingleAsync<SiteVersion>(versionQuery.Sql, versionQuery.NamedBindings);
    }

    public async Task<ServiceLayerResponse> UpdateLicense(string connectionString, string siteId, string newKey, string upgradeToken, string signedResponse)
    {
        try
        {
            using var connection = BuildConnection(connectionString);
            var version = await TryGetVersion(connection);

            // The version is read once and reused for all four writes. Each write runs as its own
            // statements with no transaction, so if one throws, the writes before it stay in the
            // database and the error response is returned.
            await UpdateParameter(connection, version, "SiteID", siteId);
            await UpdateParameter(connection, version, "LicenseKey", newKey);
            await UpdateParameter(connection, version, "UpgradeToken", upgradeToken);
            await UpdateParameter(connection, version, "SignedResponse", signedResponse);

            return new();
        }
        catch (Exception ex)
        {
            return new ServiceLayerResponse<SiteVersion>().AddInfo(InformationType.Error, ex.Message);
        }
    }

    private async Task<bool> DoesParameterExist(IDbConnection connection, string parameter)
    {
        var parameterCountQuery = Compile(new Query("parameters")
            .Where("Parameter", parameter)
            .AsCount()
        );

        // A count above zero means at least one row has this name; with duplicate rows the later
        // UPDATE changes all of them.
        var result = await connection.ExecuteScalarAsync<int>(parameterCountQuery.Sql, parameterCountQuery.NamedBindings);
        return result > 0;
    }

    private Task UpdateParameter(IDbConnection connection, SiteVersion version, string parameter, string value)
    {
        // Example: a build of 35103265 takes the pre path and writes only ParameterValue; 35103266
        // or higher also writes ModifiedBy.
        if (version.Build < _firstBuildWithParameterAuditing)
            return UpdateParameterPre11_1(connection, parameter, value);

        return UpdateParameterPost11_1(connection, parameter, value);
    }

    private async Task UpdateParameterPost11_1(IDbConnection connection, string parameter, string value)
    {
        // Upsert done as a count followed by an UPDATE or an INSERT, two round trips; ModifiedBy
        // gets the same fixed marker string on both branches.
        var parameterExists = await DoesParameterExist(connection, parameter);

        if (parameterExists)
        {
            var parameterUpdateQuery = Compile(new Query("Parameters")
                .Where("Parameter", parameter)
                .AsUpdate(columns: new[] { "ParameterValue", "ModifiedBy" }, values: new[] { value, "ObverelInstallationProcess" })
            );

            await connection.ExecuteAsync(parameterUpdateQuery.Sql, parameterUpdateQuery.NamedBindings);
        }
        else
        {
            var parameterInsertQuery = Compile(new Query("Parameters")
                .AsInsert(columns: new[] { "Parameter", "ParameterValue", "ModifiedBy" }, values: new[] { parameter, value, "ObverelInstallationProcess" })
            );

            await connection.ExecuteAsync(parameterInsertQuery.Sql, parameterInsertQuery.NamedBindings);
        }
    }

    private async Task UpdateParameterPre11_1(IDbConnection connection, string parameter, string value)
    {
        // Same check-then-write as the post path, but without the ModifiedBy column.
        var parameterExists = await DoesParameterExist(connection, parameter);

        if (parameterExists)
        {
            var parameterUpdateQuery = Compile(new Query("Parameters")
                .Where("Parameter", parameter)
                .AsUpdate(columns: new[] { "ParameterValue" }, values: new[] { value })
            );

            await connection.ExecuteAsync(parameterUpdateQuery.Sql, parameterUpdateQuery.NamedBindings);
        }
        else
        {
            var parameterInsertQuery = Compile(new Query("Parameters")
                .AsInsert(columns: new[] { "Parameter", "ParameterValue" }, values: new[] { parameter, value })
            );

            await connection.ExecuteAsync(parameterInsertQuery.Sql, parameterInsertQuery.NamedBindings);
        }
    }

    public async Task<ServiceLayerResponse<int>> GetAgentLicensesLeft(string connectionString)
    {
        try
        {
            using var connection = BuildConnection(connectionString);

            // The count comes entirely from this scalar database function; the method only wraps
            // its result or error.
            var agentLicensesLeft = await connection.ExecuteScalarAsync<int>("SELECT [dbo].[clr_GetAgentLicensesLeft]()");

            return new(agentLicensesLeft);
        }
        catch (Exception ex)
        {
            return new ServiceLayerResponse<int>().AddInfo(InformationType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Row shape for GetSiteInformation; the query aliases Parameter and ParameterValue to Name and
    /// Value so Dapper can fill it.
    /// </summary>
    private record Parameter(string Name, string Value);

    public async Task<ServiceLayerResponse<SiteParameters>> GetSiteInformation(string connectionString)
    {
        try
        {
            using var connection = BuildConnection(connectionString);

            var siteParametersQuery = Compile(new Query("Parameters")
                .Select("Parameter AS Name", "ParameterValue AS Value")
                .WhereIn("Parameter", _parameters)
            );

            var parameters = (await connection.QueryAsync<Parameter>(siteParametersQuery.Sql, siteParametersQuery.NamedBindings)).ToList();

            // SiteID and UpgradeToken become null when their rows are missing, but First throws
            // when LicenseKey is missing, so that case returns an error response. Names match
            // ignoring case; with duplicates the first row returned wins, and the query sets no
            // order.
            var siteId = parameters.FirstOrDefault(p => p.Name.Equals("SiteID", StringComparison.InvariantCultureIgnoreCase))?.Value;
            var upgradeToken = parameters.FirstOrDefault(p => p.Name.Equals("UpgradeToken", StringComparison.InvariantCultureIgnoreCase))?.Value;
            var licenseKey = parameters.First(p => p.Name.Equals("LicenseKey", StringComparison.InvariantCultureIgnoreCase)).Value;

            return new(new(licenseKey, siteId, upgradeToken));
        }
        catch (Exception ex)
        {
            return new ServiceLayerResponse<SiteParameters>().AddInfo(InformationType.Error, ex.Message);
        }
    }

    public async Task<ServiceLayerResponse> UpdateUserTypeIDForAllNonSysAdminUsersToAgentUserTypeID(string connectionString)
    {
        try
        {
            using var connection = BuildConnection(connectionString);

            const int AGENT_USER_TYPE_ID = 1;

            // Example: a non-template user of type 2 becomes type 1, while a type 1 user or any
            // template is left alone. Under SQL comparison rules a NULL RecordType does not
            // satisfy the NOT condition, so such rows are skipped too.
            var updateUserTypeToAgentQuery = Compile(new Query("Users")
                .Where("UserTypeID", END_USER_TYPE_ID)
                .WhereNot("RecordType", "Template")
                .AsUpdate(columns: new[] { "UserTypeID", "ModifiedBy" }, values: new object[] { AGENT_USER_TYPE_ID, _initiatingUserId })
            );

            await connection.ExecuteAsync(updateUserTypeToAgentQuery.Sql, updateUserTypeToAgentQuery.NamedBindings);

            return new();
        }
        catch (Exception ex)
        {
            return new ServiceLayerResponse().AddInfo(InformationType.Error, ex.Message);
        }
    }

    public async Task<ServiceLayerResponse> UpdateUserTypeIDForAllTemplatesToEndUserTypeID(string connectionString)
    {
        try
        {
            using var connection = BuildConnection(connectionString);

            // Sets every template row to type 2 whatever its current type, so running it a second
            // time changes nothing further.
            var updateTemplateUserTypeQuery = Compile(new Query("Users")
                .Where("RecordType", "Template")
                .AsUpdate(columns: new[] { "UserTypeID", "ModifiedBy" }, values: new object[] { END_USER_TYPE_ID, _initiatingUserId })
            );

            await connection.ExecuteAsync(updateTemplateUserTypeQuery.Sql, updateTemplateUserTypeQuery.NamedBindings);

            return new();
        }
        catch (Exception ex)
        {
            return new ServiceLayerResponse().AddInfo(InformationType.Error, ex.Message);
        }
    }
}
