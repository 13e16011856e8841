using System;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Marks a request class that no other request may run beside while it is in flight.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ExclusiveFetchRequestAttribute : Attribute
    {
    }
}
