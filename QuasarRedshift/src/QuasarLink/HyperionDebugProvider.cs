/*
 * Supplies the debugger's value view with per-unit memory columns for a Hyperion computation
 * engine. The constructor adds one column per CPU or GPU unit, whose ids 0, 1, 2… are positions in
 * the parallel lists displayedUnits and displayedNames, then a final Dirty column with id -1.
 * GetMarkupText uses the column id either to index those lists and report how much memory a value
 * occupies on that unit, or, for the Dirty column, to list the units whose device memory pool
 * marks the value dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.HyperionEngine;
using MemoryResourceMgr = Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Redshift.QuasarLink
{
  public class HyperionDebugProvider : IDeviceDebugProvider
  {
    public ComputationEngine engine;
    /// <summary>
    /// Negative so it cannot collide with a unit column id, which is an index into displayedUnits.
    /// </summary>
    private const int DIRTY_ID = -1;

    List<ValueDebugColumn> columns = new List<ValueDebugColumn>();
    List<IComputationUnit> displayedUnits = new List<IComputationUnit>();
    List<string> displayedNames = new List<string>();

    public HyperionDebugProvider(IComputationEngine _engine)
    {
      engine = (ComputationEngine)_engine;

      int gpuCounter = 0;
      // Units of any other type get no column. Example: units CPU, GPU, GPU give "CPU memory",
      // "GPU 1 memory" and "GPU 2 memory" with ids 0, 1 and 2.
      foreach (var unit in engine.Devices.SelectMany( d => d.Units ))
      {
        var unitType = GetUnitType(unit);
        if (unitType == UnitTypes.CPU)
        {
          columns.Add( new ValueDebugColumn {
            id = columns.Count,
            isVisible = true,
            name = "CPU memory",
            rendererType = ValueDebugColumn.RendererTypes.Text,
            description = "The total amount of CPU memory used by this object" } );

          displayedUnits.Add(unit);
          displayedNames.Add("CPU");
        }
        else if (unitType == UnitTypes.GPU)
        {
          columns.Add( new ValueDebugColumn {
            id = columns.Count,
            isVisible = true,
            name = "GPU " + ++gpuCounter + " memory",
            rendererType = ValueDebugColumn.RendererTypes.Text,
            description = "The total amount of GPU memory (" + unit.Name + ") used by this object"
           } );
          displayedUnits.Add(unit);
          displayedNames.Add("GPU " + gpuCounter);
        }
      }

      columns.Add(new ValueDebugColumn
      {
        id = DIRTY_ID,
        isVisible = true,
        name = "Dirty",
        rendererType = ValueDebugColumn.RendererTypes.Text,
        description = "Indicates whether this object is dirty in CPU/GPU memory"     
      } );
    }

    private static UnitTypes GetUnitType(IComputationUnit unit)
    {
      PropertyVal<UnitTypes> type = new PropertyVal<UnitTypes>();
      if (unit.QueryProperty(UnitProperties.UnitType, type))
        return type.val;
      return UnitTypes.Unknown;
    }

    public ValueDebugColumn[] GetValueDebugColumns()
    {
      return columns.ToArray();
    }

    public bool GetMarkupText(ValueDebugColumn column, QValue value, out string markupText)
    {
      IPinnableObject pinnable = value.value as IPinnableObject;
      // Values without a pinnable memory resource only get a figure in the CPU column; a size of 0
      // shows as an empty cell, and false is returned for every other column.
      if (pinnable == null)
      {
        // For a non-resource object we'll only handle the CPU value here
        if (column.id >= 0 && column.id < displayedUnits.Count && GetUnitType(displayedUnits[column.id]) == UnitTypes.CPU)
        {
          var cpuSize = GetCPUSizeBytes(value);
          markupText = cpuSize == 0 ? "" : FormatBytes(cpuSize);
          return true;
        }
        markupText = "";
        return false;
      }

      var memResource = pinnable.MemResource;
      var column_id = column.id;
      if (column_id == DIRTY_ID)
      {
        // Pairs each displayed unit with its device memory pool and keeps those where the resource
        // is dirty, giving text such as "CPU, GPU 1"; an empty string means dirty nowhere.
        var dirties = displayedUnits.Select(displayedUnit => new { displayedUnit, memPool = engine.GetDeviceMemoryPool(displayedUnit.Device, MemoryPool.Device) })
          .Where(a => memResource.IsDirty(a.memPool.id_first))
          .Select(a => displayedNames[displayedUnits.IndexOf(a.displayedUnit)]);
        markupText = String.Join(", ", dirties);
      }
      else
      {
        // Any id other than -1 is treated as a unit column index.
        var unit = displayedUnits[column.id];
        MemoryResourceMgr.DeviceMemoryPool devMemPool;
        // A unit without a device pool, or a resource not allocated in that pool, shows an empty
        // cell.
        if (engine.TryGetDeviceMemoryPool(unit.Device, MemoryPool.Device, out devMemPool))
        {
          if (!memResource.IsAllocated(devMemPool.id_first))
          {
            markupText = "";
          }
          else
          {
            var bytes = GetGPUSizeBytes(value, memResource, devMemPool);
            markupText = FormatBytes(bytes);
          }
        }
        else
        {
          markupText = "";
        }
      }

      return true;
    }

    private long GetGPUSizeBytes(QValue value, MemoryResourceMgr.MemoryResource memResource, MemoryResourceMgr.DeviceMemoryPool devMemPool)
    {
      // The pool's per-entity size is multiplied by the element count for matrices, functions and
      // complex scalars, so entity size 8 with 100 elements gives 800; typed objects use the
      // entity size alone, and other value types report 0.
      long bytes = 0;
      switch (value.type)
      {
        case QValue.Types.QVT_MATRIX:
        case QValue.Types.QVT_FUNCTION:
          var matrix = value.value as Matrix;
          bytes = memResource.GetEntitySize(devMemPool.id_first) * matrix.numel;
          break;

        case QValue.Types.QVT_COMPLEXSCALAR:
          var cmatrix = value.value as ComplexMatrix;
          bytes = memResource.GetEntitySize(devMemPool.id_first) * cmatrix.numel;
          break;

        case QValue.Types.QVT_TYPEDOBJECT:
          bytes = memResource.GetEntitySize(devMemPool.id_first);
          break;
      }

      return bytes;
    }

    static long GetCPUSizeBytes(QValue value)
    {
      // CPU sizes come from the CUDA provider's shared helper.
      return CUDADebugProvider.GetCPUSizeBytes(value);
    }
    
    public Gtk.CellRenderer ProvideCustomCellRenderer(ValueDebugColumn column)
    {
      // No custom renderer is supplied; every column is declared as text.
      return null;
    }

    private string FormatBytes(long bytes)
    {
      return Quasar.Runtime.GUI.Misc.FormatBytes(bytes);
    }
  }
}
