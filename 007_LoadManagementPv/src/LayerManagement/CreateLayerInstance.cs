/*
 * Factory delegate that builds a layer of a given type linked to the next layer.
 */
namespace LoadManagementPv.LayerManagement;

using Enums;
using Interfaces;

public delegate ILmLayer CreateLayerInstance<out T>(LayerType layerType, ILmLayer nextLayer);
