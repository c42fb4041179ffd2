/*
 * Assembly-level attribute that stores a hash string and returns it from ToString; the
 * parameterless constructor stores an empty string.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
public class GitHashAttribute : Attribute
{
    private string gitHash;

    public GitHashAttribute() : this(string.Empty)
    {
    }

    public GitHashAttribute(string txt)
    {
        gitHash = txt;
    }

    public override string ToString()
    {
        return gitHash;
    }
}
