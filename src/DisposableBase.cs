/*
 * Implements the dispose pattern as a base class: subclasses override two hooks, and cleanup runs
 * at most once, whether triggered by an explicit Dispose call or by the finalizer.
 */
using System;

namespace CysaRio
{
    #region DisposableBase
    /// <summary>
    /// Disposable封装
    /// </summary>
    public class DisposableBase : IDisposable
    {
        #region Public methods
        /// <summary>
        /// 资源是否已被回收
        /// </summary>
        private bool disposed;

        /// <summary>
        /// 资源回收
        /// </summary>
        public void Dispose()
        {
            // Passing true lets the managed-resource hook run as well as the unmanaged one.
            Dispose(true);

            // Cleanup is already done, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 托管资源回收处理
        /// </summary>
        protected virtual void OnDisposeManagedResources() { }

        /// <summary>
        /// 非托管资源回收处理
        /// </summary>
        protected virtual void OnDisposeUnmanagedResources() { }
        #endregion

        #region Private methods
        /// <summary>
        /// 资源回收
        /// </summary>
        /// <param name="disposing">是否回收托管资源</param>
        private void Dispose(bool disposing)
        {
            // Repeat calls do nothing, but the flag is set only after both hooks return, so a
            // throwing hook leaves it unset.
            if (!disposed)
            {
                // 如果是显示调用，同时回收托管资源和非托管资源
                if (disposing)
                {
                    // 实际回收托管资源的方法
                    OnDisposeManagedResources();
                }

                // 回收非托管资源的方法
                OnDisposeUnmanagedResources();

                // 设置已回收标记
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if finalization was not suppressed; passing false skips the managed hook.
        /// </summary>
        ~DisposableBase()
        {
            // 如果是Finalize调用，只回收非托管资源
            Dispose(false);
        }
        #endregion
    }
    #endregion
}
