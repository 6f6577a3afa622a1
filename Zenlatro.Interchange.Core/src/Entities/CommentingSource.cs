using Zenlatro.Common.Interfaces.Repository;
using Zenlatro.Interchange.Core.Factory;
using System;
using Unity;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// This class file is for resolving a CommentingSourceService class
    /// </summary>
    public class CommentingSource : IDisposable
    {
        //The IoC container
        private IUnityContainer _container;
        private CommentingSourceService _provider;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommentingSource"/> class
        /// </summary>
        public CommentingSource()
        {
            _container = ObjectFactory.Container;
            // Resolved once here, so a resolution failure surfaces from the constructor.
            _provider = _container.Resolve<CommentingSourceService>();
        }

        /// <summary>
        /// Gets a <see cref="IRepository{Comment}"/> object
        /// </summary>
        public IRepository<Entities.Collaboration.Comment> Commenting { get { return _provider.Service; } }

        #region IDisposable Members

        /// <summary>
        /// Dispose of this <see cref="CommentingSource"/> object and its current resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor for CommentingSource
        /// Dispose method performs object cleanup
        /// </summary>
        ~CommentingSource()
        {
            // The finalizer passes false so the container, which may already be finalized, is left
            // alone.
            Dispose(disposing: false);
        }

        /// <summary>
        /// Clean up all resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            //Release managed resources
            if (disposing)
            {
                // The null check lets Dispose run more than once.
                if (_container != null)
                { _container.Dispose(); _container = null; }
            }

            // Cleared on both paths, so Commenting throws a NullReferenceException after disposal.
            _provider = null;
        }
        #endregion
    }
}
