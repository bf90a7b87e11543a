/*
 * An internal named selector that tests a User against its include and exclude rules.
 */
namespace Welronix.Remote
{
  internal interface ISelectorEntry
  {
    string Name { get; }
    bool MatchInclude(User.User user);
    bool MatchExclude(User.User user);
  }
}
