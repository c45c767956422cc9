/*
 * Declares an empty public class in the CrosspointMatrix.UI namespace, with no members.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrosspointMatrix.UI
{
    public class Class1
    {
    }
}
