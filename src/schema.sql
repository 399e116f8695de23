-- The tables and columns that Cost and Account use. The totals of user_account are text.
CREATE TABLE IF NOT EXISTS user_info (
    user_id INT AUTO_INCREMENT PRIMARY KEY,
    user_name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS user_cost (
    user_info_user_id INT NOT NULL,
    cost_prog VARCHAR(255),
    cost_count DOUBLE,
    cost_price INT,
    cost_consump DOUBLE,
    cost_time DATETIME,
    cost_APP VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS user_account (
    user_info_user_id INT NOT NULL,
    saveToday VARCHAR(64),
    consumptionToday VARCHAR(64),
    balanceToday VARCHAR(64),
    account_time DATETIME
);
