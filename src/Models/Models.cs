/*
 * Maps database tables and one view to LINQ to SQL entity classes through Table and Column
 * attributes, so property names differ from the columns they load. Nullable property types stand
 * for columns that may hold NULL. PicturesInformation also implements IDataAreaInfoContent.
 */
using System;
using System.Data.Linq.Mapping;

namespace DORDARIO.DzIMAGE.DzImageViewer.Models
{
	/// <summary>
	/// Lets callers read an id and a thumbnail path and set a camera model without depending on the
	/// concrete entity class.
	/// </summary>
	public interface IDataAreaInfoContent
	{
		int Id { get; }
		string ThumbnailPath { get; }
		string CameraModel { get; set; }
	}

	[Table(Name = "tbl_pictures_information")]
	public class PicturesInformation : IDataAreaInfoContent
	{
		[Column(Name = "id")] public int Id { get; set; }
		[Column(Name = "col_patient_id")] public int? PatientId { get; set; }
		[Column(Name = "col_shooting_date")] public DateTime? ShootingDate { get; set; }
		[Column(Name = "col_thumbnail_path")] public string ThumbnailPath { get; set; }
		[Column(Name = "col_camera_model")] public string CameraModel { get; set; }
		[Column(Name = "col_delete_flag")] public bool DeletFlag { get; set; }
	}

	[Table(Name = "tbl_patients_information")]
	public class PatientsInformation
	{
		[Column(Name = "id")] public int Id { get; set; }
		[Column(Name = "col_code")] public string Code { get; set; }
		[Column(Name = "col_family_name")] public string FamilyName { get; set; }
		[Column(Name = "col_first_name")] public string FirstName { get; set; }
		[Column(Name = "col_gender_flag")] public int? GenderFlag { get; set; }
		[Column(Name = "col_birth_date")] public DateTime? BirthDate { get; set; }
		/// <summary>
		/// A set flag marks the patient as deleted; the lookup in the CSV import and the tests
		/// filter on col_delete_flag = 0 or on !DeletFlag.
		/// </summary>
		[Column(Name = "col_delete_flag")] public bool DeletFlag { get; set; }
	}

	[Table(Name = "tbl_omnidoc_patients_information")]
	public class OmnidocPatientsInformation
	{
		[Column(Name = "col_patient_id")] public int PatientId { get; set; }
		[Column(Name = "col_nir")] public string Nir { get; set; }
		[Column(Name = "col_regime")] public string Regime { get; set; }
		[Column(Name = "col_delete_flag")] public bool DeletFlag { get; set; }
	}

	/// <summary>
	/// Maps a database view rather than a table; in the tests, a row inserted into
	/// tbl_patients_information shows up here with the same id and code.
	/// </summary>
	[Table(Name = "v_patients_picture_status")]
	public class VPatientsPictureStatus
	{
		[Column(Name = "id")] public int Id { get; set; }
		[Column(Name = "col_code")] public string Code { get; set; }
		[Column(Name = "col_delete_flag")] public bool DeletFlag { get; set; }
	}
}
