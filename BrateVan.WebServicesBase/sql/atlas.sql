-- Atlas schema of BrateVan.WebServicesBase (MySQL / MariaDB).
-- Run it with the atlas's own database selected: it creates the catalogue database _bratevan (which also
-- holds the monthly request logs), the full-text atlas "fulltextatlas", and the tables of the atlas.
-- Internal coordinates of an atlas: x = (longitude - origin_lambda) * units_per_degree / 1e6,
-- y = (latitude - origin_phi) * units_per_degree / 1e6, with longitude and latitude in microdegrees.

CREATE DATABASE IF NOT EXISTS _bratevan CHARACTER SET utf8 COLLATE utf8_czech_ci;

CREATE TABLE IF NOT EXISTS _bratevan.atlases (
  atlas_id VARCHAR(64) NOT NULL PRIMARY KEY,
  database_name VARCHAR(64) NOT NULL,
  origin_phi INT NOT NULL,
  origin_lambda INT NOT NULL,
  units_per_degree DOUBLE NOT NULL,
  metres_per_unit DOUBLE NOT NULL
);

CREATE TABLE IF NOT EXISTS _bratevan.hybrids (
  atlas_id VARCHAR(64) NOT NULL,
  hybrid_atlas_id VARCHAR(64) NOT NULL,
  transparent TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (atlas_id, hybrid_atlas_id)
);

-- one table of records found in all atlases, searched by MultiAtlasSearch (coordinates: microdegrees)
CREATE DATABASE IF NOT EXISTS fulltextatlas CHARACTER SET utf8 COLLATE utf8_czech_ci;
INSERT IGNORE INTO _bratevan.atlases VALUES ('fulltextatlas', 'fulltextatlas', 0, 0, 1000000, 0.11);
CREATE TABLE IF NOT EXISTS fulltextatlas.fulltext (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL,
  originalAtlas VARCHAR(64) NOT NULL,
  originalId INT NOT NULL,
  hasGraphicsEntity TINYINT NOT NULL DEFAULT 0,
  originalLayerId INT NULL,
  originalSubLayerId INT NULL,
  gr_Id INT NULL,
  gr_x INT NULL,
  gr_y INT NULL,
  gr_xMin INT NULL,
  gr_yMin INT NULL,
  gr_xMax INT NULL,
  gr_yMax INT NULL,
  FULLTEXT KEY fulltext_name (name)
);

-- tables of the atlas (in its own database)
CREATE TABLE IF NOT EXISTS layers (
  layer_id INT NOT NULL PRIMARY KEY,
  layer_name VARCHAR(255) NOT NULL
);

-- entity_type: 1 polygon, 2 line, 3 text, 4 bitmap
CREATE TABLE IF NOT EXISTS sublayers (
  sublayer_id INT NOT NULL PRIMARY KEY,
  layer_id INT NOT NULL,
  sublayer_name VARCHAR(255) NOT NULL,
  table_name VARCHAR(64) NOT NULL UNIQUE,
  entity_type INT NOT NULL
);

-- vectors: 32-bit integers, for each vector: flags (1 = hole), count of numbers, x1, y1, x2, y2, ...
-- record_id: the record of a bound data table that the entity shows
CREATE TABLE IF NOT EXISTS entities (
  sublayer_id INT NOT NULL,
  id INT NOT NULL,
  record_id INT NULL,
  x INT NOT NULL,
  y INT NOT NULL,
  x_min INT NOT NULL,
  y_min INT NOT NULL,
  x_max INT NOT NULL,
  y_max INT NOT NULL,
  vectors BLOB NULL,
  PRIMARY KEY (sublayer_id, id),
  KEY entities_record (sublayer_id, record_id)
);

-- data tables (their first column is the integer record id) bound to the sublayer tables of their entities
CREATE TABLE IF NOT EXISTS data_bindings (
  sublayer_table VARCHAR(64) NOT NULL,
  data_table VARCHAR(64) NOT NULL,
  PRIMARY KEY (sublayer_table, data_table)
);

-- optimal_zoom: internal units per pixel; short_description_columns: comma-separated column names
CREATE TABLE IF NOT EXISTS table_descriptions (
  table_name VARCHAR(64) NOT NULL PRIMARY KEY,
  description VARCHAR(255) NULL,
  optimal_zoom DOUBLE NOT NULL DEFAULT 1,
  searchable TINYINT NOT NULL DEFAULT 0,
  short_description_columns VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS addresses (
  id INT NOT NULL PRIMARY KEY,
  number1 INT NULL,
  number2 INT NULL,
  entrance CHAR(1) NULL,
  street VARCHAR(255) NULL,
  urban_neighbourhood VARCHAR(255) NULL,
  part_of_town VARCHAR(255) NULL,
  town VARCHAR(255) NULL,
  post_code VARCHAR(16) NULL,
  primary_location VARCHAR(255) NULL,
  secondary_location VARCHAR(255) NULL
);
