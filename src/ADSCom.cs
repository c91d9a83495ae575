/*
 * Wraps one TwinCAT ADS client that reads and writes variables in the PLC program's MAIN scope.
 * BuildConnection must run first. It connects to ADS port 851 and turns each configured variable
 * name into an integer handle, stored in the public fields. The typed read and write methods then
 * move fixed-size, little-endian byte buffers through those handles. They show any failure in a
 * message box instead of throwing. CloseConnection releases the handles and disposes the client.
 */
using System;
using System.Drawing;
using System.IO;
using TwinCAT.Ads;
using System.Windows.Forms;

namespace AuTor_1
{
	internal class ADSCom
	{
		//CREATE OBJECTS
		private TcAdsClient tcClient = new TcAdsClient();
		/// <summary>
		/// Set by BuildConnection and CloseConnection and only returned to their callers; the read
		/// and write methods do not check it.
		/// </summary>
		bool Connected = false;

        //CREATE HANDLES
		public int Init,InitDone;
		public int MotorSpeed;
		public int MotorOverride;
		public int HandDrive;
		public int CControl;
		public int CCalc;
		public int TwinCatCalc;
		public int BallCoord;
		public int KeeperPos;
		public int KeeperCurrentPos;
		public int SaveChanges;
		public int Reset;
        public int GoalCounter1;
        public int GoalCounter2;

		public bool BuildConnection()
		{
            try
            {
                //open connection 
                tcClient.Connect(851);
                //get variable handles
                Init = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.InitVar);
                InitDone = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.InitDoneVar);
                MotorSpeed = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.MotorSpeedVar);
                MotorOverride = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.MotorOverrideVar);
                HandDrive = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.HandDriveVar);
                CControl = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.CControlVar);
                CCalc = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.CCalcVar);
                TwinCatCalc = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.TwinCatCalcVar);
                BallCoord = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.BallCoordVar);
                KeeperPos = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.KeeperPosVar);
                KeeperCurrentPos = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.KeeperCurrentPosVar);
                SaveChanges = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.SaveChangesVar);
                Reset = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.ResetVar);
                GoalCounter1 = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.GoalCounter1Var);
                GoalCounter2 = tcClient.CreateVariableHandle("MAIN." + Properties.Settings.Default.GoalCounter2Var);

                Connected = true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                Connected = false;
            }
            return Connected;
		}
		
		/// <summary>
		/// Sends the point as two 4-byte integers, X then Y, into the 8-byte BallCoord variable.
		/// Convert.ToInt32 rounds to nearest with ties to even, so (12.5, 13.5) is sent as (12,
		/// 14). A coordinate outside the Int32 range throws, is shown, and false is returned.
		/// </summary>
		public bool WritePointToADS(PointF DataToWrite)
		{
            bool successful = false;
			AdsStream TempStream = new AdsStream(8);
            BinaryWriter TempBinaryWriter = new BinaryWriter(TempStream);
			
			try
			{
				TempStream.Position = 0;
				TempBinaryWriter.Write(Convert.ToInt32(DataToWrite.X));
				TempBinaryWriter.Write(Convert.ToInt32(DataToWrite.Y));
				tcClient.Write(BallCoord,TempStream);
                successful = true;
			}
			catch(Exception exc)
			{
			    MessageBox.Show(exc.Message);
			}
			return successful;
		}

		/// <summary>
		/// Same byte layout as WritePointToADS, but it takes an object and returns nothing, which
		/// fits the ParameterizedThreadStart signature. The unboxing cast sits outside the try, so
		/// a null or non-PointF argument throws to the caller instead of showing a message.
		/// </summary>
		public void MultiThreadingWritePointToADS(Object ObjectToWrite)
		{
			AdsStream TempStream = new AdsStream(8);
            BinaryWriter TempBinaryWriter = new BinaryWriter(TempStream);
			PointF DataToWrite = (PointF)ObjectToWrite;
			
			try
			{
				TempStream.Position = 0;
				TempBinaryWriter.Write(Convert.ToInt32(DataToWrite.X));
				TempBinaryWriter.Write(Convert.ToInt32(DataToWrite.Y));
				tcClient.Write(BallCoord,TempStream);
			}
			catch(Exception exc)
			{
			    MessageBox.Show(exc.Message);
			}
		}

        /// <summary>
        /// Writes the keeper target to KeeperPos as one rounded 4-byte integer, so 37.6 becomes 38.
        /// </summary>
        public bool WriteKeeperPosToADS(float DataToWrite)
		{
			bool successful = false;
			AdsStream TempStream = new AdsStream(4);
            BinaryWriter TempBinaryWriter = new BinaryWriter(TempStream);
		
			try
			{
				TempStream.Position = 0;
				TempBinaryWriter.Write(Convert.ToInt32(DataToWrite));
				tcClient.Write(KeeperPos,TempStream);
                successful = true;
            }
			catch(Exception exc)
			{
			    MessageBox.Show(exc.Message);
			}
			return successful;
		}
		
		/// <summary>
		/// Generic writers for any handle. The stream is sized to the type's byte count (4 for int,
		/// 1 for bool, 8 for double), and each writer returns true only if the ADS write did not
		/// throw.
		/// </summary>
		public bool WriteIntegerToADS(int DataToWrite, int VarHandle)
		{
            bool successful = false; 
			AdsStream TempStream = new AdsStream(4);
            BinaryWriter TempBinaryWriter = new BinaryWriter(TempStream);
			
			try
			{
				TempStream.Position = 0;
				TempBinaryWriter.Write(DataToWrite);
				tcClient.Write(VarHandle,TempStream);
                successful = true;
            }
			catch(Exception exc)
			{
				MessageBox.Show(exc.Message);
			}
			
			return successful;
		}

		/// <summary>
		/// BinaryWriter stores a bool as a single byte, 1 for true and 0 for false.
		/// </summary>
		public bool WriteBoolToADS(Boolean DataToWrite, int VarHandle)
		{
			bool successful = false; 
			AdsStream TempStream = new AdsStream(1);
			BinaryWriter TempBinaryWriter = new BinaryWriter(TempStream);

            try
            {
                TempStream.Position = 0;
                TempBinaryWriter.Write(DataToWrite);
                tcClient.Write(VarHandle, TempStream);
                successful = true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
			
			return successful;
		}

		/// <summary>
		/// Sent as the 8-byte IEEE 754 value, so the PLC variable must be 8 bytes wide too.
		/// </summary>
		public bool WriteDoubleToADS(Double DataToWrite, int VarHandle)
		{
			bool successful = false; 
			AdsStream TempStream = new AdsStream(8);
			BinaryWriter TempBinaryWriter = new BinaryWriter(TempStream);
			
			try
			{
				TempStream.Position = 0;
				TempBinaryWriter.Write(DataToWrite);
				tcClient.Write(VarHandle,TempStream);
				successful = true;
			}
			catch(Exception exc)
			{
				MessageBox.Show(exc.Message);
			}
			
			return successful;
		}
		
		/// <summary>
		/// Each reader fills a buffer of the expected size through the handle and decodes it
		/// little-endian. On any error it shows the message and returns the default (false or 0),
		/// which the caller cannot tell apart from a real value.
		/// </summary>
		public bool ReadBoolFromADS(int VarHandle)
		{
			bool DataRead = false;
			AdsStream TempStream = new AdsStream(1);
			BinaryReader TempBinaryReader = new BinaryReader(TempStream);
			
			try
			{
				tcClient.Read(VarHandle,TempStream);
				DataRead = TempBinaryReader.ReadBoolean();
			}
			catch(Exception exc)
			{
				MessageBox.Show(exc.Message);
			}
			
			return DataRead;
		}
		
		public double ReadDoubleFromADS(int VarHandle)
		{
			double DataRead = 0;
			AdsStream TempStream = new AdsStream(8);
			BinaryReader TempBinaryReader = new BinaryReader(TempStream);
			
			try
			{
				tcClient.Read(VarHandle,TempStream);
				DataRead = TempBinaryReader.ReadDouble();
			}
			catch(Exception exc)
			{
				MessageBox.Show(exc.Message);
			}
			
			return DataRead;
		}
		
		public int ReadIntegerFromADS(int VarHandle)
		{
			int DataRead = 0;
			AdsStream TempStream = new AdsStream(4);
			BinaryReader TempBinaryReader = new BinaryReader(TempStream);
			
			try
			{
				tcClient.Read(VarHandle,TempStream);
				DataRead = TempBinaryReader.ReadInt32();
			}
			catch(Exception exc)
			{
				MessageBox.Show(exc.Message);
			}
			
			return DataRead;
		}
		
		/// <summary>
		/// Deletes the handles from BuildConnection, then disposes the client. The result is the
		/// new Connected state, so false means the close succeeded and true means a step threw,
		/// leaving the later handles undeleted.
		/// </summary>
		public bool CloseConnection()
		{
             try
            {
                //delete variable handles
                tcClient.DeleteVariableHandle(Init);
                tcClient.DeleteVariableHandle(InitDone);
                tcClient.DeleteVariableHandle(MotorSpeed);
                tcClient.DeleteVariableHandle(MotorOverride);
                tcClient.DeleteVariableHandle(HandDrive);
                tcClient.DeleteVariableHandle(CControl);
                tcClient.DeleteVariableHandle(CCalc);
                tcClient.DeleteVariableHandle(TwinCatCalc);
                tcClient.DeleteVariableHandle(BallCoord);
                tcClient.DeleteVariableHandle(KeeperPos);
                tcClient.DeleteVariableHandle(KeeperCurrentPos);
                tcClient.DeleteVariableHandle(SaveChanges);
                tcClient.DeleteVariableHandle(Reset);
                tcClient.DeleteVariableHandle(GoalCounter1);
                tcClient.DeleteVariableHandle(GoalCounter2);

                //delete the client
                tcClient.Dispose();
                Connected = false;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                Connected = true;
            }
            return Connected;
		}
	}
}
