/*
 * Connects .NET event subscriptions to the connection points of an event source for two event
 * interfaces, using one provider class per interface built the same way. The constructor stores
 * only the container. The first add looks up the connection point by the event interface's GUID
 * and creates the sink list. Each add advises a new sink that holds one delegate and its cookie.
 * Each remove finds the first sink with an equal delegate, unadvises it by that cookie, and
 * releases the connection point when it was the last sink. Add and remove lock on the provider
 * instance, so calls from different threads do not interleave on the shared fields.
 */
namespace GalvoMex {
  using System;
  using System.Collections;
  internal sealed partial class _IImportEngineEvents_EventProvider : _IImportEngineEvents_Event, IDisposable
  {
    /// <summary>
    /// Cast from the object given to the constructor and used only by Init to find the connection
    /// point.
    /// </summary>
    private System.Runtime.InteropServices.UCOMIConnectionPointContainer m_ConnectionPointContainer;
    /// <summary>
    /// Holds one sink per added delegate; it is null before the first add and after the last sink
    /// is removed.
    /// </summary>
    private ArrayList m_aEventSinkHelpers;
    private System.Runtime.InteropServices.UCOMIConnectionPoint m_ConnectionPoint;

    private void Init()
    {
    // The event interface's GUID selects which connection point the container returns, and
    // FindConnectionPoint takes it by reference.
    Guid IID_Event = typeof(_IImportEngineEvents).GUID;
      m_ConnectionPointContainer.FindConnectionPoint(ref IID_Event, out m_ConnectionPoint);
      m_aEventSinkHelpers = new ArrayList();
    }
    public void add_ProgressEvent(_IImportEngineEvents_ProgressEventEventHandler Delegate)
    {
    System.Threading.Monitor.Enter(this);
    try
    {
      // Init runs on the first add, and again after the last remove has set the connection point
      // back to null.
      if (m_ConnectionPoint == null)
      {
        Init();
      }
      _IImportEngineEvents_SinkHelper oSink = new _IImportEngineEvents_SinkHelper();
      int cookie = 0;
      // Advise registers the new sink and returns a cookie, which is stored on the sink because
      // Unadvise needs it later.
      m_ConnectionPoint.Advise(oSink, out cookie);
      oSink.m_dwCookie = cookie;
      oSink.m_ProgressEventDelegate = Delegate;
      m_aEventSinkHelpers.Add(oSink);
    }
    finally
    {
    System.Threading.Monitor.Exit(this);
    }
  }

    public void remove_ProgressEvent(_IImportEngineEvents_ProgressEventEventHandler Delegate)
    {
    System.Threading.Monitor.Enter(this);
    try
    {
      // No sink is listed before the first add or after the last remove.
      if (m_aEventSinkHelpers == null)
        return;
      // count is read before the removal, so a count of 1 means the list becomes empty.
      int count = m_aEventSinkHelpers.Count;
      for (int index = 0; index < count; ++index)
      {
        _IImportEngineEvents_SinkHelper oSink = (_IImportEngineEvents_SinkHelper)m_aEventSinkHelpers[index];
        // Only the first sink with an equal delegate is removed, so a handler added twice needs
        // two removes; with no match nothing changes.
        if (oSink.m_ProgressEventDelegate != null && oSink.m_ProgressEventDelegate.Equals(Delegate))
        {
          m_aEventSinkHelpers.RemoveAt(index);
          m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
          // Example: with one sink left, count is 1, so the connection point is released and both
          // fields are reset, and the next add calls Init again.
          if (count <= 1)
          {
      System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
            m_ConnectionPoint = null;
            m_aEventSinkHelpers = null;
            break;
          }
          else
            break;
        }
      }
    }
    finally
    {
    System.Threading.Monitor.Exit(this);
      }
    }

    public _IImportEngineEvents_EventProvider(object container)
    {
      // The cast throws InvalidCastException if the object does not implement the container
      // interface; no lookup happens until the first add.
      m_ConnectionPointContainer = (System.Runtime.InteropServices.UCOMIConnectionPointContainer)container;
    }

    public void Dispose()
    {
      Finalize();
      // Stops the finalizer from running again for this instance after Finalize has already been
      // called here.
      GC.SuppressFinalize(this);
    }
  }
  internal sealed partial class IDataSourceEvents_EventProvider : IDataSourceEvents_Event, IDisposable
  {
    private System.Runtime.InteropServices.UCOMIConnectionPointContainer m_ConnectionPointContainer;
    private ArrayList m_aEventSinkHelpers;
    private System.Runtime.InteropServices.UCOMIConnectionPoint m_ConnectionPoint;

    private void Init()
    {
    Guid IID_Event = typeof(IDataSourceEvents).GUID;
      // Same lookup as the other provider, keyed on this class's event interface GUID.
      m_ConnectionPointContainer.FindConnectionPoint(ref IID_Event, out m_ConnectionPoint);
      m_aEventSinkHelpers = new ArrayList();
    }
    public void add_Progress(IDataSourceEvents_ProgressEventHandler Delegate)
    {
    System.Threading.Monitor.Enter(this);
    try
    {
      if (m_ConnectionPoint == null)
      {
        Init();
      }
      IDataSourceEvents_SinkHelper oSink = new IDataSourceEvents_SinkHelper();
      int cookie = 0;
      m_ConnectionPoint.Advise(oSink, out cookie);
      oSink.m_dwCookie = cookie;
      oSink.m_ProgressDelegate = Delegate;
      m_aEventSinkHelpers.Add(oSink);
    }
    finally
    {
    System.Threading.Monitor.Exit(this);
    }
  }

    public void remove_Progress(IDataSourceEvents_ProgressEventHandler Delegate)
    {
    System.Threading.Monitor.Enter(this);
    try
    {
      // No sink is listed before the first add or after the last remove.
      if (m_aEventSinkHelpers == null)
        return;
      int count = m_aEventSinkHelpers.Count;
      for (int index = 0; index < count; ++index)
      {
        IDataSourceEvents_SinkHelper oSink = (IDataSourceEvents_SinkHelper)m_aEventSinkHelpers[index];
        // As in the other provider, only the first equal delegate is matched and unadvised.
        if (oSink.m_ProgressDelegate != null && oSink.m_ProgressDelegate.Equals(Delegate))
        {
          m_aEventSinkHelpers.RemoveAt(index);
          m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
          if (count <= 1)
          {
      System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
            m_ConnectionPoint = null;
            m_aEventSinkHelpers = null;
            break;
          }
          else
            break;
        }
      }
    }
    finally
    {
    System.Threading.Monitor.Exit(this);
      }
    }

    public IDataSourceEvents_EventProvider(object container)
    {
      m_ConnectionPointContainer = (System.Runtime.InteropServices.UCOMIConnectionPointContainer)container;
    }

    public void Dispose()
    {
      Finalize();
      GC.SuppressFinalize(this);
    }
  }
}
