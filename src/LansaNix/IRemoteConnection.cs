namespace LansaNix
{
	/// <summary>
	/// Intefaz básica de la que debe derivar todos aquellos objetos remotos que se
	/// comunican con el servidor para informar de sus peticiones y su estado.
	/// </summary>
	public interface IRemoteConnection
	{
		/// <summary>
		/// Obtiene el identificador único de la conexión remota de la cual deriva
		/// </summary>
		/// <returns>
		/// El identificador único de la conexión remota.
		/// </returns>
		string  ConnectionID
		{
			// Callers can only read the identifier; the contract has no setter for it.
			get;
		}


		/// <summary>
		/// Obtiene la dirección remota a la que se enviarán los resultados de la
		/// petición del objeto
		/// </summary>
		/// <returns>
		/// La dirección remota
		/// </returns>
		string  AET
		{
			// Unlike ConnectionID, this is settable, so the destination for results can change.
			get;
			set;
		}

		/// <summary>
		/// Obtiene la IP del CLI
		/// </summary>
		/// <returns>
		/// La IP
		/// </returns>
		string  IP
		{
			get;
			set;
		}

		/// <summary>
		/// Obtiene (establece) el estado (de la petición) del objeto derivado de RemoteConnection.
		/// </summary>
		/// <value>
		/// Estado de la petición.
		/// </value>
		string Status
		{
			// Free text; the contract defines no fixed set of status values.
			get;
			set;
		}

	
	}
}
