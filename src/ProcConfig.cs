/// <summary>
/// An empty class with only a public parameterless constructor.
/// </summary>
public class ProcConfig
{
	public ProcConfig()
	{
	}
}
