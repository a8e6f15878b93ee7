/*
 * Identifies a Modbus TCP device by IP address plus a discriminator whose meaning depends on how
 * devices share that address. The discriminator is 0 for a single device, the port for
 * multi-by-port and the unit identifier for multi-by-identifier. Only the three factory methods
 * construct instances. Equality and hash both combine address, config type and discriminator, so
 * instances work as dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace FentaTo
{
	public class ModbusIpDeviceConfig
	{
		/// <summary>
		/// A configured address equal to this marks the device as disabled.
		/// </summary>
		public static readonly IPAddress DisabledByIP = IPAddress.Parse("0.0.0.0");
		private readonly IPAddress _address;
		private readonly ConfigType _configType;
		private readonly int _additionalDiscriminator;

		public static ModbusIpDeviceConfig SingleDevice(IPEndPoint ipEndPoint)
		{
			return new ModbusIpDeviceConfig(ConfigType.Single, ipEndPoint);
		}

		public static ModbusIpDeviceConfig MultiDeviceByPort(IPEndPoint ipEndPoint)
		{
			return new ModbusIpDeviceConfig(ConfigType.MultiByPort, ipEndPoint);
		}

		public static ModbusIpDeviceConfig MultiDeviceByIdentifier(IPEndPoint ipEndPoint, byte unitIdentifier)
		{
			return new ModbusIpDeviceConfig(ConfigType.MultiByUnitIdentifier, ipEndPoint, unitIdentifier);
		}

		/// <summary>
		/// The default unit identifier is used only for MultiByUnitIdentifier. The endpoint port is
		/// kept only for MultiByPort.
		/// </summary>
		private ModbusIpDeviceConfig(ConfigType configType, IPEndPoint ipEndPoint, byte unitIdentifier = 1)
		{
			_address = ipEndPoint.Address;
			_configType = configType;
			switch (_configType)
			{
				case ConfigType.Single:
					_additionalDiscriminator = 0;
					break;
				case ConfigType.MultiByPort:
					_additionalDiscriminator = ipEndPoint.Port;
					break;
				case ConfigType.MultiByUnitIdentifier:
					_additionalDiscriminator = unitIdentifier;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(configType), configType, null);
			}
		}

		public bool IsDisabled()
		{
			return DisabledByIP.Equals(_address);
		}

		public bool IsNone()
		{
			return IPAddress.None.Equals(_address);
		}

		public bool IsPortMissing()
		{
			// A port of 0 in a multi-by-port endpoint counts as missing.
			return _configType == ConfigType.MultiByPort && _additionalDiscriminator.Equals(0);
		}

		public bool IsUnitIdentifierMissing()
		{
			// Only an explicit unit identifier of 0 counts as missing, since the factory always
			// passes one.
			return _configType == ConfigType.MultiByUnitIdentifier && _additionalDiscriminator.Equals(0);
		}

		public override bool Equals(object obj)
		{
			// Requires an exact runtime type match, then compares the same three fields that feed
			// GetHashCode.
			if (obj == null || !GetType().Equals(obj.GetType()))
			{
				return false;
			}

			var other = (ModbusIpDeviceConfig) obj;
			if (!_address.Equals(other._address))
			{
				return false;
			}

			if (_configType != other._configType)
			{
				return false;
			}

			return _additionalDiscriminator.Equals(other._additionalDiscriminator);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = -1704098291;
				hashCode = (hashCode * -1521134295) + EqualityComparer<IPAddress>.Default.GetHashCode(_address);
				hashCode = (hashCode * -1521134295) + _configType.GetHashCode();
				hashCode = (hashCode * -1521134295) + _additionalDiscriminator.GetHashCode();
				return hashCode;
			}
		}

		public override string ToString()
		{
			switch (_configType)
			{
				case ConfigType.Single:
					return $"{_address}";

				case ConfigType.MultiByPort:
					return $"{_address}:{_additionalDiscriminator}";

				case ConfigType.MultiByUnitIdentifier:
					// Example: unit identifier 3 prints as the address followed by " /ID3".
					return $"{_address} /ID{_additionalDiscriminator}";
			}

			throw new ArgumentOutOfRangeException();
		}

		private enum ConfigType
		{
			Single = 0,
			MultiByPort = 1,
			MultiByUnitIdentifier = 2
		}
	}
}
