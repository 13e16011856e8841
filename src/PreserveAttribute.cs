/*
 * Marker attribute with no members, applied to ResponsePayload's properties.
 */
using System;

namespace SolmeNex.GraphQL.Client
{
    public class PreserveAttribute : Attribute{  }
}
