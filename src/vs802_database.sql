-- The database the updater keeps its device list and upgrade history in (DataMode other than File).
CREATE DATABASE IF NOT EXISTS vs802_database DEFAULT CHARACTER SET utf8;
USE vs802_database;

-- One row per device type and number, so insert ignore stores a device once.
CREATE TABLE IF NOT EXISTS equipment (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  equip_type VARCHAR(2) NOT NULL,
  equip_number VARCHAR(10) NOT NULL,
  equip_xinghao VARCHAR(50),
  hardware_version VARCHAR(50),
  software_version VARCHAR(100),
  MCU_version VARCHAR(50),
  IP VARCHAR(15),
  MAC VARCHAR(30),
  comments VARCHAR(255),
  sec_code VARCHAR(50),
  protocol VARCHAR(20),
  UNIQUE KEY equip_type_number (equip_type, equip_number)
);

-- time is kept as the 'yyyy-MM-dd HH:mm:ss' text that the queries compare and sort.
CREATE TABLE IF NOT EXISTS update_history (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  equip_type VARCHAR(2) NOT NULL,
  equip_number VARCHAR(10) NOT NULL,
  old_version VARCHAR(100),
  new_version VARCHAR(100),
  time CHAR(19) NOT NULL,
  success CHAR(1) NOT NULL,
  KEY time_index (time)
);
