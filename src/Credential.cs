/// <summary>
/// Plain holder pairing a user and password with a type.
/// </summary>
public class Credential
{
  public string Type;
  public string User;
  public string Password;
}
