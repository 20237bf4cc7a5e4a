/*
 * Keeps a record of calls in a SQLite file under the user's documents folder. The static
 * constructor creates the file with its two tables on first use, InsertCall adds one row per call
 * and SelectAllCalls reads every row back into CallInfo objects. Each operation opens its own
 * connection and transaction and closes them before returning. Failures are written to the log and
 * swallowed, so callers get no exception and cannot tell whether a write happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenbeLio.Model.CallDb;
using FenbeLio.Properties;
using System.Data.SQLite;

namespace FenbeLio.Tools
{
	internal static class CallDbManager
	{
		#region DB Settings
		/// <summary>
		/// Полный путь к файлу базы данных
		/// </summary>
		static readonly string dbFilePath;
		/// <summary>
		/// Имя файла базы данных
		/// </summary>
		static readonly string dbFileName;
		/// <summary>
		/// Строка подключения к базе данных
		/// </summary>
		static readonly string dbConnectionString;
		/// <summary>
		/// Имя таблицы базы данных с информацией о звонках
		/// </summary>
		static readonly string dbCallTableName;
		/// <summary>
		/// Имя таблицы базы данных с информацией о версии приложения
		/// </summary>
		static readonly string dbVersionTableName;
		/// <summary>
		/// SQL-формат operator для создания таблицы базы данных с информацией о версии приложения
		/// </summary>
		static readonly string dbCreateVersionTableFormat;
		/// <summary>
		/// SQL-формат operator для вставки информации о версии приложения в таблицу базы данных
		/// </summary>
		static readonly string dbInsertVersionFormat;
		/// <summary>
		/// SQL-формат operator для создания таблицы базы данных с информацией о звонках
		/// </summary>
		static readonly string dbCreateCallTableFormat;
		/// <summary>
		/// SQL-формат operator для вставки информации о звонке в таблицу базы данных
		/// </summary>
		static readonly string dbInsertFormat;
		/// <summary>
		/// SQL-формат operator для выборки информации о всех звонках из таблицы базы данных
		/// </summary>
		static readonly string dbSelectAllFormat;
		#endregion

		#region DB Methods
		/// <summary>
		/// Runs once, before the first use of any member, so every query sees the values set here.
		/// The tables and the version row are created only when the file is missing; an existing
		/// file is used as it is.
		/// </summary>
		static CallDbManager()
		{
			dbFileName = "calls.sqlite3";
			dbConnectionString = "Data Source=";
			dbCallTableName = "calls";
			dbVersionTableName = "version";
			dbCreateVersionTableFormat = "CREATE TABLE {0} (version TEXT)";
			dbInsertVersionFormat = "INSERT INTO {0} (version) VALUES ('{1}')";
			dbCreateCallTableFormat = "CREATE TABLE {0} (id INTEGER primary key autoincrement,modem_name TEXT, modem_imei TEXT, date_time DATETIME, duration TIME, call_type INTEGER, call_result INTEGER, local_phone TEXT, remote_phone TEXT, record_file_path TEXT)";
			dbInsertFormat = "INSERT INTO {0} (modem_name, modem_imei, date_time, duration, call_type, call_result, local_phone, remote_phone, record_file_path) VALUES (@ModemName, @ModemIMEI, '{1}', '{2}', {3}, {4}, @LocalPhone, @RemotePhone, @RecordFilePath)";
			dbSelectAllFormat = "SELECT modem_name, modem_imei, date_time, duration, call_type, call_result, local_phone, remote_phone, record_file_path FROM {0}";

			// The path is the documents folder, then the configured application directory, then
			// the file name; each connection string appends this path to the Data Source prefix.
			dbFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Settings.Default.ApplicationFilesDirectory, dbFileName);
			if (!File.Exists(dbFilePath))
			{
				string version = AssemblyInformation.GetVersion();
				CreateDb(version);
			}
		}
		/// <summary>
		/// Создание базы данных с таблицей информации о звонках
		/// </summary>
		private static void CreateDb(string version)
		{
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection(dbConnectionString + dbFilePath))
				{
					conn.Open();

					// The version table is created and committed in its own transaction before the
					// call table, so a failure in the second step leaves the first table in place.
					using (SQLiteTransaction transaction = conn.BeginTransaction())
					{
						using (SQLiteCommand cmd = new SQLiteCommand(string.Format(dbCreateVersionTableFormat, dbVersionTableName), conn))
						{
							cmd.ExecuteNonQuery();
							transaction.Commit();
						}
					}

					using (SQLiteTransaction transaction = conn.BeginTransaction())
					{
						using (SQLiteCommand cmd = new SQLiteCommand(string.Format(dbCreateCallTableFormat, dbCallTableName), conn))
						{
							cmd.ExecuteNonQuery();
							transaction.Commit();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorException("CallDbManager.CreateDb", ex);
			}

			// Runs after the catch as well, so the version row is attempted even when creating a
			// table failed and was only logged.
			InsertVersion(version);
		}
		internal static List<CallInfo> SelectAllCalls()
		{
			List<CallInfo> calls = new List<CallInfo>();
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection(dbConnectionString + dbFilePath))
				{
					conn.Open();

					using (SQLiteTransaction transaction = conn.BeginTransaction())
					{
						using (SQLiteCommand cmd = new SQLiteCommand(string.Format(dbSelectAllFormat, dbCallTableName), conn))
						{
							using (SQLiteDataReader reader = cmd.ExecuteReader())
							{
								// Column ordinals are looked up once before the loop rather than
								// for each row.
								int modem_name = reader.GetOrdinal("modem_name");
								int modem_imei = reader.GetOrdinal("modem_imei");
								int date_time = reader.GetOrdinal("date_time");
								int duration = reader.GetOrdinal("duration");
								int call_type = reader.GetOrdinal("call_type");
								int call_result = reader.GetOrdinal("call_result");
								int local_phone = reader.GetOrdinal("local_phone");
								int remote_phone = reader.GetOrdinal("remote_phone");
								int record_file_path = reader.GetOrdinal("record_file_path");

								while (reader.Read())
								{
									string ModemName = reader.GetString(modem_name);
									string ModemIMEI = reader.GetString(modem_imei);
									DateTime DateTime = reader.GetDateTime(date_time);
									// Duration is stored as TIME text and read back as a DateTime;
									// only its hour, minute and second are kept, which is why
									// inserts cap it below one day. A stored 01:02:03 becomes a
									// TimeSpan of 1 hour, 2 minutes, 3 seconds.
									DateTime dbDuration = reader.GetDateTime(duration);
									TimeSpan Duration = new TimeSpan(dbDuration.Hour, dbDuration.Minute, dbDuration.Second);
									CallType CallType = (CallType)reader.GetInt32(call_type);
									CallResult CallResult = (CallResult)reader.GetInt32(call_result);
									string LocalPhone = reader.GetString(local_phone);
									string RemotePhone = reader.GetString(remote_phone);
									// A NULL record path becomes an empty string, so calls without
									// a recording come back with "" rather than null.
									string RecordFilePath = "";
									if (!reader.IsDBNull(record_file_path))
									{
										RecordFilePath = reader.GetString(record_file_path);
									}

									calls.Add(new CallInfo() { ModemName = ModemName, ModemIMEI = ModemIMEI, DateTime = DateTime, Duration = Duration, CallType = CallType, CallResult = CallResult, LocalPhone = LocalPhone, RemotePhone = RemotePhone, RecordFilePath = RecordFilePath });
								}
							}
							transaction.Commit();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Rows read before the failure stay in the list, so the caller may receive a
				// partial result rather than an empty one.
				Log.ErrorException("CallDbManager.SelectAllCalls", ex);
			}
			return calls;
		}
		internal static void InsertCall(CallInfo callInfo)
		{
			InsertCall(
				callInfo.ModemName,
				callInfo.ModemIMEI,
				callInfo.DateTime,
				callInfo.Duration,
				callInfo.CallType,
				callInfo.CallResult,
				callInfo.LocalPhone,
				callInfo.RemotePhone,
				callInfo.RecordFilePath);
		}
		internal static void InsertCall(
			string modem_name,
			string modem_imei,
			DateTime date_time,
			TimeSpan duration,
			CallType call_type,
			CallResult call_result,
			string local_phone,
			string remote_phone,
			string record_file_path)
		{
			// A duration of a day or more is replaced by 23:59:59, because the stored TIME is read
			// back from its hour, minute and second only. For example, 1 day 2 hours is saved as
			// 23:59:59 and a warning is logged.
			if (duration >= TimeSpan.FromDays(1))
			{
				duration = new TimeSpan(23, 59, 59);
				Log.Warn("Trying insert to Calls DB duration GREQ then day");
			}
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection(dbConnectionString + dbFilePath))
				{
					conn.Open();

					using (SQLiteTransaction transaction = conn.BeginTransaction())
					{
						// Timestamp, duration and the two enum values go into the SQL text itself.
						// The time is written as year-month-day hour:minute:second, the duration
						// in TimeSpan's default hh:mm:ss form, and the enums as their integer
						// values. The text fields go through named parameters instead.
						using (SQLiteCommand cmd = new SQLiteCommand(string.Format(dbInsertFormat,
							dbCallTableName,
							date_time.ToString("yyyy-MM-dd HH:mm:ss"),
							duration,
							(int)call_type,
							(int)call_result), conn))
						{
							SQLiteParameter[] param = {
													 new SQLiteParameter("ModemName", modem_name),
													 new SQLiteParameter("ModemIMEI", modem_imei ?? ""),
													 new SQLiteParameter("LocalPhone", local_phone ?? ""),
													 new SQLiteParameter("RemotePhone", remote_phone ?? ""),
													 new SQLiteParameter("RecordFilePath", record_file_path)
												 };
							cmd.Parameters.AddRange(param);
							cmd.ExecuteNonQuery();
							transaction.Commit();
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.ErrorException("CallDbManager.InsertCall", e);
			}
		}
		private static void InsertVersion(string version)
		{
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection(dbConnectionString + dbFilePath))
				{
					conn.Open();
					using (SQLiteTransaction transaction = conn.BeginTransaction())
					{
						using (SQLiteCommand cmd = new SQLiteCommand(string.Format(dbInsertVersionFormat, dbVersionTableName, version), conn))
						{
							cmd.ExecuteNonQuery();
							transaction.Commit();
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.ErrorException("CallDbManager.InsertVersion", e);
			}
		}
		#endregion
	}
}
