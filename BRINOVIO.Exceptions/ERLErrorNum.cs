namespace BRINOVIO.Exceptions
{
  /// <summary>
  /// Error Numbers for the Enterprise RL
  /// THE ERL ERROR NUMBERS ARE GLOBAL!! 
  /// There are no other CRL's - please do not duplicate error numbers within this enumeration.
  /// Add a new entry and we will keep them all in 1 location
  /// </summary>
  public enum ERLErrorNum
  {
    /// <summary>
    /// SQL Error 2601 Inserted duplicate key error
    /// </summary>
    SQL_DUPLICATE_KEY = 2601,

    /// <summary>
    /// SDK : Received a finding with an existing UniqueFindingID
    /// </summary>
    SQL_RL_DUPLICATE_ITEM = 100001
  }

}
