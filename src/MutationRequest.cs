/*
 * Wraps a mutation operation as a Request. Performing it counts the attempt and raises
 * performRequestCalled. The generic subclass validates the input object, stamps it with the
 * request's client mutation id when the input type supports one, and stores it as the mutation's
 * data parameter.
 */
using System;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public abstract class MutationRequest : Request, IMutationRequest
    {
        public readonly GraphQLMutationOperation mutation;

        public event Action<MutationRequest> performRequestCalled;

        protected MutationRequest(GraphQLMutationOperation mutation, bool forceRequestWhenOffline = false) : base(forceRequestWhenOffline, RequestType.mutation)
        {
            if (mutation == null)
            {
                throw new System.ArgumentNullException("mutation");
            }
            this.mutation = mutation;
        }

        public override void PerformRequest()
        {
            // The count rises even when no handler is subscribed.
            ++attemptsPerformed;
            performRequestCalled?.Invoke(this);
        }
        public override IGraphQLOperation GetCodeGenInfo()
        {
            return mutation;
        }
    }
    public abstract class MutationRequest<TInputModel> : MutationRequest
    where TInputModel : class, IGraphQLInputObject
    {
        public MutationRequest(GraphQLMutationOperation mutation, TInputModel inputObject, bool forceRequestWhenOffline = false) : base(mutation, forceRequestWhenOffline)
        {
            if (inputObject == null)
            {
                throw new ArgumentNullException("inputObject");
            }
            // Requires the exact runtime type, so an instance of a subclass of TInputModel is
            // rejected.
            if (inputObject.GetType() != typeof(TInputModel))
            {
                throw new ArgumentException($"inputObject was not of type {typeof(TInputModel)}", "inputObject");
            }
            if (SupportsClientMutationId())
            {
                (inputObject as IGraphQLInputSupportsClientMutationId).ClientMutationId = clientMutationId;
            }

            mutation.SetData(inputObject);
        }

        /// <summary>
        /// Decided from the type parameter TInputModel, not from the runtime instance.
        /// </summary>
        public override bool SupportsClientMutationId()
        {
            return (typeof(IGraphQLInputSupportsClientMutationId).IsAssignableFrom(typeof(TInputModel)));
        }
    }
}
