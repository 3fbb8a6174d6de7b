CREATE TABLE tbl_patients_information (
	id INTEGER PRIMARY KEY,
	col_code VARCHAR(50),
	col_family_name NVARCHAR(100),
	col_first_name NVARCHAR(100),
	col_gender_flag INTEGER,
	col_birth_date DATETIME,
	col_delete_flag BIT NOT NULL DEFAULT 0
);

CREATE TABLE tbl_omnidoc_patients_information (
	col_patient_id INTEGER NOT NULL,
	col_nir VARCHAR(20),
	col_regime VARCHAR(10),
	col_delete_flag BIT NOT NULL DEFAULT 0
);

CREATE TABLE tbl_pictures_information (
	id INTEGER PRIMARY KEY,
	col_patient_id INTEGER,
	col_shooting_date DATETIME,
	col_file_physical_name NVARCHAR(260),
	col_thumbnail_path NVARCHAR(260),
	col_camera_model NVARCHAR(100),
	col_delete_flag BIT NOT NULL DEFAULT 0
);

CREATE VIEW v_patients_picture_status AS SELECT id, col_code, col_delete_flag FROM tbl_patients_information;
