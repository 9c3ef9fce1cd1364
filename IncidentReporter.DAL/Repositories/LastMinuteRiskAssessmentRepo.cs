/*
 * Reads existing last minute risk assessment uids and inserts a record, returning its new id, and
 * its checks row. All of it goes through ModuleRecordSql on one connection that the caller
 * supplies and owns, and the transaction must come from that connection.
 */
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class LastMinuteRiskAssessmentRepo
{
    private readonly MySqlConnection _conn;

    public LastMinuteRiskAssessmentRepo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingLastMinuteRiskAssessmentUidsAsync(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "last_minute_risk_assessment", orgId);

    public Task<int> InsertLastMinuteRiskAssessmentAsync(LastMinuteRiskAssessmentDbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "last_minute_risk_assessment", record, transaction);

    public Task InsertLastMinuteRiskAssessmentChecksAsync(LastMinuteRiskAssessmentChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "last_minute_risk_assessment_checks", checks, transaction);
}
