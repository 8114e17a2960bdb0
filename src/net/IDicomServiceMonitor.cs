using System;

namespace RenbeBex.net
{
    /// <summary>
    /// Interfaz básica de iteración de servicios dicom
    /// </summary>
    public interface IDicomServiceMonitor : IDisposable
    {
        // Devuelve el estado actual del elemento iterator y avanza
        IDicomServiceStatus Next();
    }
}
