/*
 * Keeps an ordered list of configuration pages, tracks which one is active, and decides which
 * pages the user may reach. Every change to the pages (adding, removing, or a change in a page's
 * validity or applicability) runs EvaluatePageFlow, which recomputes each page's Enabled flag and
 * clamps the active page to the reachable range. Forward moves first ask the active page's
 * CanProceed, either inline or on a BackgroundWorker when the page blocks; a page's activation can
 * also run on a worker. While a worker runs, IsBusy and possibly DisplayProgress are set, and the
 * completion handlers clear them and continue navigation. Non-fatal exceptions on the worker are
 * logged and rethrown through DispatcherService, so it has to be set before any blocking page
 * runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using log4net;
using Velvarel.Core;
using Velvarel.Node;

namespace Velvarel.Node.Application
{
    public sealed class ConfigPageRepository : IDisposable
    {
        /// <summary>
        /// Marks "no active page". The finder methods also return it when there is nothing to find,
        /// and EvaluatePageFlow maps it to a null ActivePage.
        /// </summary>
        private const int ActivePageIndexNotSelected = -1;

        /// <summary>
        /// Holds every page in insertion order, inapplicable ones included. All indexes in this
        /// class refer to this list, not to the applicable-only view that Count and GetPages
        /// expose.
        /// </summary>
        private readonly List<ConfigPageViewModel> pages;
        /// <summary>
        /// Guards only the busy flag. It does not cover the page list or the active page.
        /// </summary>
        private readonly object busyLock = new object();

        private ConfigPageViewModel activePage;
        private bool busy;
        /// <summary>
        /// Holds at most one worker at a time. BeginAsyncAction replaces it on each blocking step.
        /// </summary>
        private BackgroundWorker worker;

        public ConfigPageRepository()
        {
            pages = new List<ConfigPageViewModel>();
        }

        public event EventHandler<PageChangeEventArgs> PageAdded;

        public event EventHandler<PageChangeEventArgs> PageRemoved;

        public event EventHandler<PageChangeEventArgs> ActivePageChanged;

        public event EventHandler CloseDisplayNameChanged;

        public event EventHandler BusyChanged;

        public event EventHandler CanMoveNextChanged;

        public event EventHandler CanMovePreviousChanged;

        public bool IsBusy
        {
            get
            {
                lock (busyLock)
                {
                    return busy;
                }
            }

            // The flag is changed under the lock, but BusyChanged is raised outside it, so
            // handlers do not run while the lock is held. Setting the same value twice raises
            // nothing.
            set
            {
                bool changed = false;
                lock (busyLock)
                {
                    if (busy != value)
                    {
                        busy = value;
                        changed = true;
                    }
                }

                if (changed)
                {
                    var busyChangedEvent = BusyChanged;
                    if (busyChangedEvent != null)
                    {
                        busyChangedEvent(this, EventArgs.Empty);
                    }
                }
            }
        }

        public bool DisplayProgress { get; set; }

        public IDispatcherService DispatcherService { private get; set; }

        /// <summary>
        /// Counts applicable pages only, so it can be smaller than the internal list.
        /// </summary>
        public int Count
        {
            get
            {
                return pages.Count(page => page.Applicable);
            }
        }

        public ConfigPageViewModel ActivePage
        {
            get
            {
                return activePage;
            }

            // The direction is computed from the old active index before the field is replaced.
            // For example, going from index 1 to index 3 gives Forward. The old page is told and
            // deselected before the new one is selected and ActivePageChanged fires.
            private set
            {
                if (activePage != value)
                {
                    if (ActivePage != null)
                    {
                        NavigationDirection direction = NavigationDirection.None;
                        if (value != null)
                        {
                            // A value not in the list gives IndexOf of -1, which is never greater
                            // than the current index, so the direction is Backward.
                            direction = pages.IndexOf(value) > ActivePageIndex ? NavigationDirection.Forward : NavigationDirection.Backward;
                        }

                        ActivePage.OnNavigatingAway(direction);
                        ActivePage.Selected = false;
                    }

                    activePage = value;
                    if (ActivePage != null)
                    {
                        ActivePage.Selected = true;
                    }

                    OnPageChange(ActivePageChanged, ActivePage);

                    if (ActivePage != null)
                    {
                        // For a blocking page, EvaluatePageFlow and OnCanMoveChanged are deferred
                        // to PageActivatedWorkerCompleted, after OnActivated finishes on the
                        // worker.
                        if (ActivePage.BlockingOnActivated)
                        {
                            BeginAsyncAction(ActivePage, PageActivatedWorker, PageActivatedWorkerCompleted);
                        }
                        else
                        {
                            ActivePage.OnActivated();
                            // EvaluatePageFlow may assign ActivePage again and re-enter this
                            // setter. The equality check at the top ends the recursion once the
                            // index no longer changes.
                            EvaluatePageFlow();
                            OnCanMoveChanged();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 while no page is active.
        /// </summary>
        private int ActivePageIndex
        {
            get
            {
                return pages.IndexOf(ActivePage);
            }
        }

        /// <summary>
        /// Only the worker is released. Page event subscriptions stay attached.
        /// </summary>
        public void Dispose()
        {
            if (worker != null)
            {
                worker.Dispose();
                worker = null;
            }
        }

        /// <summary>
        /// The page is appended at the end and subscribed to. PageAdded is raised only if it is
        /// applicable. The flow evaluation that follows may make it active, for instance as the
        /// first applicable page when none is active yet.
        /// </summary>
        public void AddPage(ConfigPageViewModel newPage)
        {
            if (newPage == null)
            {
                throw new ArgumentNullException("newPage");
            }

            pages.Add(newPage);

            newPage.ValidChanged += PageValidChanged;
            newPage.ApplicableChanged += PageApplicableChanged;
            newPage.CloseDisplayNameChanged += CloseDisplayNameChangedHandler;

            if (newPage.Applicable)
            {
                OnPageChange(PageAdded, newPage);
            }

            EvaluatePageFlow();
        }

        /// <summary>
        /// Throws InvalidOperationException for a page that was never added. It unsubscribes before
        /// removal so the page's later events no longer reach this repository.
        /// </summary>
        public void RemovePage(ConfigPageViewModel pageToRemove)
        {
            if (pageToRemove == null)
            {
                throw new ArgumentNullException("pageToRemove");
            }

            if (!ContainsPage(pageToRemove))
            {
                throw new InvalidOperationException();
            }

            pageToRemove.ValidChanged -= PageValidChanged;
            pageToRemove.ApplicableChanged -= PageApplicableChanged;
            pageToRemove.CloseDisplayNameChanged -= CloseDisplayNameChangedHandler;

            // If the page to be removed precedes the active page, we need to subtract one from the current index
            // so that, when EvaluatePageFlow calls ActivatePageAtIndex, the active page doesn't get skipped.
            int currentPageIndex = pages.IndexOf(pageToRemove) <= ActivePageIndex ? ActivePageIndex - 1 : ActivePageIndex;

            // Example: with the active page at 3 and the page at 1 removed, index 2 is passed,
            // which after removal is still the same page. Removing the active page itself at index
            // 0 passes -1, so the first possible page is chosen.
            pages.Remove(pageToRemove);
            EvaluatePageFlow(currentPageIndex);

            // PageRemoved fires after the flow has been re-evaluated. It reads the removed page's
            // current Applicable value.
            if (pageToRemove.Applicable)
            {
                OnPageChange(PageRemoved, pageToRemove);
            }
        }

        /// <summary>
        /// Returns a new list on each call, containing only applicable pages.
        /// </summary>
        public IList<ConfigPageViewModel> GetPages()
        {
            return pages.Where(page => page.Applicable).ToList();
        }

        public bool ContainsPage(ConfigPageViewModel page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            return pages.Contains(page);
        }

        /// <summary>
        /// FindNextPossibleActivePage returns a greater index only when the active page can be
        /// passed and a later applicable page exists. With no active page, the index is -1, so any
        /// applicable page makes this true.
        /// </summary>
        public bool CanMoveNext()
        {
            if (Count == 0)
            {
                return false;
            }

            return FindNextPossibleActivePage(ActivePageIndex) > ActivePageIndex;
        }

        /// <summary>
        /// The lower-bound check rejects the -1 that comes back when there is no active page. A
        /// page with AllowMovePrevious false returns its own index and so blocks the move.
        /// </summary>
        public bool CanMovePrevious()
        {
            if (Count == 0)
            {
                return false;
            }

            int newIndex = FindPreviousPossibleActivePage(ActivePageIndex);
            return newIndex < ActivePageIndex && newIndex >= 0;
        }

        /// <summary>
        /// No target page is given, so after CanProceed succeeds the next possible page becomes
        /// active. For a blocking page, that move happens later in the worker's completion handler.
        /// </summary>
        public void MoveNext()
        {
            if (!CanMoveNext())
            {
                throw new InvalidOperationException();
            }

            ProceedIfActivePageCan(null);
        }

        /// <summary>
        /// Moving back does not consult the active page's CanProceed.
        /// </summary>
        public void MovePrevious()
        {
            if (!CanMovePrevious())
            {
                throw new InvalidOperationException();
            }

            int newIndex = FindPreviousPossibleActivePage(ActivePageIndex);
            ActivePage = pages[newIndex];
        }

        /// <summary>
        /// Enabled is recomputed by EvaluatePageFlow, so the answer reflects the most recent flow
        /// evaluation.
        /// </summary>
        public bool CanActivatePage(ConfigPageViewModel pageToActivate)
        {
            if (pageToActivate == null)
            {
                throw new ArgumentNullException("pageToActivate");
            }

            if (!ContainsPage(pageToActivate))
            {
                return false;
            }

            return pageToActivate.Enabled;
        }

        /// <summary>
        /// Jumps to a later page go through the active page's CanProceed and may be clamped short
        /// of the target. Jumps to an earlier page, or to the same page, are assigned directly, and
        /// the same page is a no-op in the setter.
        /// </summary>
        public void ActivatePage(ConfigPageViewModel pageToActivate)
        {
            if (pageToActivate == null)
            {
                throw new ArgumentNullException("pageToActivate");
            }

            if (!CanActivatePage(pageToActivate))
            {
                throw new InvalidOperationException();
            }

            if (ActivePageIndex < pages.IndexOf(pageToActivate))
            {
                ProceedIfActivePageCan(pageToActivate);
            }
            else
            {
                ActivePage = pageToActivate;
            }
        }

        /// <summary>
        /// False only for a page that is applicable but invalid. Inapplicable pages never block
        /// progress.
        /// </summary>
        private static bool CanProceedPastPage(ConfigPageViewModel page)
        {
            return (page.Applicable && page.Valid) || !page.Applicable;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigPageRepository));
        
        /// <summary>
        /// The handler is passed in as a captured copy; a null value means there are no
        /// subscribers, and then nothing is raised.
        /// </summary>
        private void OnPageChange(EventHandler<PageChangeEventArgs> eh, ConfigPageViewModel page)
        {
            if (eh != null)
            {
                var args = new PageChangeEventArgs(page);
                eh(this, args);
            }
        }

        private void OnCanMoveChanged()
        {
            var canMoveNextChanged = CanMoveNextChanged;
            if (canMoveNextChanged != null)
            {
                canMoveNextChanged(this, EventArgs.Empty);
            }

            var canMovePreviousChanged = CanMovePreviousChanged;
            if (canMovePreviousChanged != null)
            {
                canMovePreviousChanged(this, EventArgs.Empty);
            }
        }

        private void PageValidChanged(object sender, EventArgs e)
        {
            EvaluatePageFlow();
        }

        /// <summary>
        /// Only the active page's changes are forwarded, keeping the original sender and arguments.
        /// </summary>
        private void CloseDisplayNameChangedHandler(object sender, EventArgs e)
        {
            if (sender == activePage)
            {
                var displayNameChanged = CloseDisplayNameChanged;
                if (displayNameChanged != null)
                {
                    displayNameChanged(sender, e);
                }
            }
        }

        /// <summary>
        /// When a page becomes applicable, PageAdded is raised before re-evaluation. When it stops
        /// being applicable, the flow is re-evaluated first, so PageRemoved listeners see the
        /// updated Enabled flags and active page.
        /// </summary>
        private void PageApplicableChanged(object sender, EventArgs e)
        {
            var page = sender as ConfigPageViewModel;
            if (page.Applicable)
            {
                OnPageChange(PageAdded, page);
                EvaluatePageFlow();
            }
            else
            {
                EvaluatePageFlow();
                OnPageChange(PageRemoved, page);
            }
        }

        /// <summary>
        /// A null target means "the next page". On the blocking path, the target travels to the
        /// worker as its argument.
        /// </summary>
        private void ProceedIfActivePageCan(ConfigPageViewModel pageToActivate)
        {
            if (ActivePage.BlockingOnCanProceed)
            {
                BeginAsyncAction(pageToActivate, ActivePageCanProceedWorker, ActivePageCanProceedWorkerCompleted);
            }
            else
            {
                if (ActivePage.CanProceed())
                {
                    ActivateEffectivePage(pageToActivate);
                }
            }
        }

        /// <summary>
        /// With a target, the result is clamped to the last reachable page. Example: pages 0 to 4,
        /// with page 2 applicable but invalid, gives a last possible index of 2, so a request for
        /// page 4 activates page 2.
        /// </summary>
        private void ActivateEffectivePage(ConfigPageViewModel pageToActivate)
        {
            if (pageToActivate == null)
            {
                int newIndex = FindNextPossibleActivePage(ActivePageIndex);
                ActivePage = pages[newIndex];
            }
            else
            {
                int lastPossibleIndex = FindLastPossibleActivePage();
                ActivePage = lastPossibleIndex < pages.IndexOf(pageToActivate) ? pages[lastPossibleIndex] : pageToActivate;
            }
        }

        private void EvaluatePageFlow()
        {
            EvaluatePageFlow(ActivePageIndex);
        }

        /// <summary>
        /// The first page with AllowMovePrevious false, and every page before it, are disabled;
        /// with no such page FindIndex gives -1, which excludes nothing. Example: A valid, B
        /// applicable but invalid, C applicable gives A and B enabled and C disabled, because
        /// canProceed turns false after B.
        /// </summary>
        private void EvaluatePageFlow(int currentActiveIndex)
        {
            int lastAllowedBackIndex = pages.FindIndex(page => !page.AllowMovePrevious);

            // Adjust the active page to the farthest the user can proceed given the system's current state.
            bool canProceed = true;
            foreach (var page in pages)
            {
                page.Enabled = page.Applicable && canProceed && pages.IndexOf(page) > lastAllowedBackIndex;
                canProceed = canProceed && (!page.Applicable || page.Valid);
            }

            // If the current index is at or beyond the last reachable page, it moves back to that
            // page. Otherwise, if it is at or before the first possible page, it moves to that
            // page. Example: active at 3 when page 1 becomes invalid gives a new active index of
            // 1.
            int newActiveIndex = currentActiveIndex;
            if (currentActiveIndex == ActivePageIndexNotSelected)
            {
                newActiveIndex = FindFirstPossibleActivePage();
            }
            else
            {
                int lastPossibleActiveIndex = FindLastPossibleActivePage();
                int firstPossibleActiveIndex = FindFirstPossibleActivePage();

                // Then if we can't go forwards or backwards any further, clamp on the farthest possible option.
                if (lastPossibleActiveIndex <= currentActiveIndex)
                {
                    newActiveIndex = lastPossibleActiveIndex;
                }
                else if (firstPossibleActiveIndex >= currentActiveIndex)
                {
                    newActiveIndex = firstPossibleActiveIndex;
                }
            }

            ActivePage = newActiveIndex == ActivePageIndexNotSelected ? null : pages[newActiveIndex];

            // This is raised even when the active page did not change, since Enabled flags or
            // validity may have.
            OnCanMoveChanged();
        }

        /// <summary>
        /// Returns the first page that cannot be passed, otherwise the last applicable page, or -1
        /// when no page is applicable.
        /// </summary>
        private int FindLastPossibleActivePage()
        {
            if (pages.Count == 0)
            {
                return ActivePageIndexNotSelected;
            }

            int lastPossibleIndex = ActivePageIndexNotSelected;
            for (int pageIndex = 0; pageIndex < pages.Count; ++pageIndex)
            {
                var page = pages[pageIndex];
                if (!CanProceedPastPage(page))
                {
                    return pageIndex;
                }

                if (page.Applicable)
                {
                    lastPossibleIndex = pageIndex;
                }
            }

            return lastPossibleIndex;
        }

        private int FindFirstPossibleActivePage()
        {
            // If we have no pages, early out.
            if (pages.Count == 0)
            {
                return ActivePageIndexNotSelected;
            }

            // Otherwise, start looking at the first item in the list and search for the first possible page to view.
            return FindNextPossibleActivePage(ActivePageIndexNotSelected);
        }

        /// <summary>
        /// Returns startingIndex when no move is possible. Callers compare the result against the
        /// start to detect that case. Inapplicable pages are skipped.
        /// </summary>
        private int FindNextPossibleActivePage(int startingIndex)
        {
            // If the starting index is behind the first page, return the first applicable page forward.
            if (startingIndex < 0)
            {
                for (int pageIndex = 0; pageIndex < pages.Count; ++pageIndex)
                {
                    if (pages[pageIndex].Applicable)
                    {
                        return pageIndex;
                    }
                }

                return startingIndex;
            }

            // Otherwise, if we can't possibly proceed from here, then we can't move forward.
            var page = pages[startingIndex];
            if (!CanProceedPastPage(page))
            {
                return startingIndex;
            }

            // Lastly, check page by page from the next one until we find one that's applicable.  
            // If that doesn't find, we can't advance further.
            for (int pageIndex = startingIndex + 1; pageIndex < pages.Count; ++pageIndex)
            {
                if (pages[pageIndex].Applicable)
                {
                    return pageIndex;
                }
            }

            return startingIndex;
        }

        /// <summary>
        /// Like the forward search, this returns startingIndex when no earlier applicable page can
        /// be reached.
        /// </summary>
        private int FindPreviousPossibleActivePage(int startingIndex)
        {
            // If we can't possibly go backwards from here, we can't move backwards.
            if (startingIndex <= 0)
            {
                return startingIndex;
            }

            // The starting page may prevent backward navigation, so do a preemptive check here
            var page = pages[startingIndex];
            if (!page.AllowMovePrevious)
            {
                return startingIndex;
            }

            // Check page by page backward from the previous one until we find one that's applicable.  If that doesn't find, we can't go back any further.
            for (int pageIndex = startingIndex - 1; pageIndex >= 0; --pageIndex)
            {
                if (pages[pageIndex].Applicable)
                {
                    return pageIndex;
                }
            }

            return startingIndex;
        }

        /// <summary>
        /// The progress flag is set only when the current active page does not show its own
        /// progress. The argument reaches the DoWork handler as DoWorkEventArgs.Argument. Any
        /// previous worker is disposed before a new one is created.
        /// </summary>
        private void BeginAsyncAction(object argument, DoWorkEventHandler asyncWork, RunWorkerCompletedEventHandler completedHandler)
        {
            if (!ActivePage.HandlesProgress)
            {
                DisplayProgress = true;
            }

            IsBusy = true;
            if (worker != null)
            {
                worker.Dispose();
            }

            worker = new BackgroundWorker();
            worker.DoWork += asyncWork;
            worker.RunWorkerCompleted += completedHandler;
            worker.RunWorkerAsync(argument);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception out of the page's logic is unhandled, so need to catch, log and rethrow on correct thread.")]
        private void PerformBackgroundWorker(object sender, DoWorkEventArgs args, DoWorkEventHandler eh)
        {
            try
            {
                eh(sender, args);
            }
            catch (Exception e)
            {
                if (ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                Log.ErrorFormat("Unhandled exception caught on background thread: {0}", e);
                DispatcherService.Invoke(new EventHandler(delegate(object senderParam, EventArgs argsParam)
                {
                    throw e;
                }), null, null);
            }
        }

        /// <summary>
        /// The result has one of two shapes. With a target argument, it is the target or null.
        /// Without one, it is a bool. The completion handler tells them apart by type.
        /// </summary>
        private void ActivePageCanProceedWorker(object sender, DoWorkEventArgs args)
        {
            PerformBackgroundWorker(sender, args, delegate(object senderParam, DoWorkEventArgs argsParam)
            {
                if (argsParam.Argument != null)
                {
                    argsParam.Result = ActivePage.CanProceed() ? argsParam.Argument : null;
                }
                else
                {
                    argsParam.Result = ActivePage.CanProceed();
                }
            });
        }

        private void ActivePageCanProceedWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // Busy state is cleared before the result is checked, so it is reset even when the
            // page refuses to proceed.
            ClearBusyState();

            ConfigPageViewModel pageToActivate = null;
            // A false result, or a null result when a target was requested, leaves the active page
            // unchanged.
            if (args.Result is bool)
            {
                if (!((bool)args.Result))
                {
                    return;
                }
            }
            else
            {
                // If the page decided to return a different page, use that, otherwise default to the next applicable page.
                if (args.Result == null)
                {
                    return;
                }

                pageToActivate = args.Result as ConfigPageViewModel;
            }

            ActivateEffectivePage(pageToActivate);
        }

        /// <summary>
        /// OnActivated runs on the worker thread for the page passed in at BeginAsyncAction, which
        /// is the page that had just become active.
        /// </summary>
        private void PageActivatedWorker(object sender, DoWorkEventArgs args)
        {
            PerformBackgroundWorker(sender, args, delegate(object senderParam, DoWorkEventArgs argsParam)
            {
                var page = argsParam.Argument as ConfigPageViewModel;
                page.OnActivated();
            });
        }

        private void PageActivatedWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            ClearBusyState();

            // This deferred flow evaluation pairs with the synchronous branch in the ActivePage
            // setter. It also raises the CanMove events, which the next line raises a second time.
            EvaluatePageFlow();
            OnCanMoveChanged();
        }

        /// <summary>
        /// DisplayProgress is cleared unconditionally, including when BeginAsyncAction left it
        /// untouched because the page handles its own progress.
        /// </summary>
        private void ClearBusyState()
        {
            DisplayProgress = false;
            IsBusy = false;
        }
    }
}
