namespace Agent.Core;

// Een regel waarvan de WBSO-kolommen worden aangevuld: ervoor, erna, en waar de aanvulling vandaan komt.
public sealed record WbsoBackfillLine(int Line, ApprovedEntry Before, ApprovedEntry After, WbsoBackfillSource Source);
