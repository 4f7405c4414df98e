namespace SolvoVel.HttpConnect.WebService {
  /// <summary>
  /// result codes returned to clients (by name) in sDebug and return strings
  /// </summary>
  public enum ErrorCode {
    E_none,
    E_nolicense,
    E_notoken,
    E_mismatch,
    E_badserver,
    E_badport,
    E_notconnected,
    E_endofstream
  }  // enum ErrorCode
}  // SolvoVel.HttpConnect.WebService
